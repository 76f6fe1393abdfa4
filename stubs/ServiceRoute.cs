// Stand-in for System.ServiceModel.Activation.ServiceRoute, which Mono does not have.
// Compiled into the web project, it wins over the framework reference: every request under
// "prefix/" goes to Mono's own WCF handler (System.ServiceModel.Channels.SvcHttpHandler) for the service type.
// Its host leaves out of the WSDL the schema without a target namespace that Mono's exporter makes for a
// DataSet, and the import of it: Mono's metadata page fails on them. It also mends two more Mono faults:
// a TransactionScope left behind by host.Open, and a plain FaultException that reaches the client as an internal error.
using System.Collections;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Schema;
using System.Web;
using System.Web.Routing;

namespace System.ServiceModel.Activation
{
    public class ServiceRoute : Route
    {
        public ServiceRoute(string routePrefix, ServiceHostFactoryBase serviceHostFactory, Type serviceType)
            : base(routePrefix + "/{*rest}", new Handler(routePrefix, serviceType))
        {
        }

        class Handler : IRouteHandler
        {
            const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            static readonly Assembly ServiceModel = typeof(ServiceHost).Assembly;
            static readonly Type FactoryType = ServiceModel.GetType("System.ServiceModel.Channels.SvcHttpHandlerFactory");
            static object factory;

            readonly string prefix;
            readonly Type serviceType;
            IHttpHandler handler;

            public Handler(string prefix, Type serviceType)
            {
                this.prefix = prefix;
                this.serviceType = serviceType;
            }

            public IHttpHandler GetHttpHandler(RequestContext requestContext)
            {
                lock (FactoryType)
                {
                    if (handler == null)
                    {
                        // the factory's constructor puts WCF into ASP.NET mode
                        if (factory == null) factory = Activator.CreateInstance(FactoryType, true);
                        string path = VirtualPathUtility.ToAbsolute("~/" + prefix);
                        handler = (IHttpHandler)Activator.CreateInstance(ServiceModel.GetType("System.ServiceModel.Channels.SvcHttpHandler"), Flags, null, new object[] { serviceType, typeof(HostFactory), path }, null);
                        ((IDictionary)FactoryType.GetField("handlers", Flags).GetValue(null))[path] = handler;
                    }
                    return handler;
                }
            }
        }
    
        class HostFactory : ServiceHostFactory
        {
            public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
            {
                ServiceHost host = new ServiceHost(Type.GetType(constructorString, true), baseAddresses);
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints) endpoint.Contract.Behaviors.Add(new Metadata());
                // Mono's metadata listener leaves its TransactionScope on the thread that opens the host:
                // later calls on that thread would run in it.
                host.Opened += delegate
                {
                    System.Transactions.Transaction.Current = null;
                    foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers) dispatcher.ErrorHandlers.Add(new Faults());
                };
                return host;
            }
        }

        /// <summary>
        /// Mono answers a plain FaultException with an internal error; this sends its own reason, as .NET does.
        /// </summary>
        class Faults : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                return false;
            }

            public void ProvideFault(Exception error, Channels.MessageVersion version, ref Channels.Message fault)
            {
                if (error.GetType() == typeof(FaultException))
                    fault = Channels.Message.CreateMessage(version, new FaultCode("Server"), error.Message, null);
            }
        }

        class Metadata : IContractBehavior, IWsdlExportExtension
        {
            public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context)
            {
                foreach (XmlSchema schema in exporter.GeneratedXmlSchemas.Schemas().Cast<XmlSchema>().Where(s => s.TargetNamespace == null).ToList())
                    exporter.GeneratedXmlSchemas.Remove(schema);
                foreach (System.Web.Services.Description.ServiceDescription wsdl in exporter.GeneratedWsdlDocuments)
                    foreach (XmlSchema schema in wsdl.Types.Schemas)
                        foreach (XmlSchemaImport import in schema.Includes.OfType<XmlSchemaImport>().Where(i => i.Namespace == null).ToList())
                            schema.Includes.Remove(import);
            }

            public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context) { }
            public void AddBindingParameters(ContractDescription contract, ServiceEndpoint endpoint, Channels.BindingParameterCollection parameters) { }
            public void ApplyClientBehavior(ContractDescription contract, ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void ApplyDispatchBehavior(ContractDescription contract, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime) { }
            public void Validate(ContractDescription contract, ServiceEndpoint endpoint) { }
        }
    }
}
