/*
 * At application start, registers two WCF service routes so DZService and FileTranfer are reached
 * at URL paths under the application rather than through .svc files; the other lifecycle handlers
 * do nothing.
 */
using System;
using System.Web;
using System.ServiceModel.Activation;
using System.Web.Routing;
using Service;
using System.Web.SessionState;

namespace Service
{
    public class Global : System.Web.HttpApplication
    {

        protected void Application_Start(object sender, EventArgs e)
        {
            RegisterRoutes();
        }

        void RegisterRoutes()
        {
            ServiceHostFactory factory = new ServiceHostFactory();
           
            // One ServiceHostFactory serves both routes. The route prefix, not the class name, is
            // the address clients use, so DZService is at "DZService1".
            RouteTable.Routes.Add(new ServiceRoute("DZService1", factory, typeof(DZService)));
            
            RouteTable.Routes.Add(new ServiceRoute("FileTranfer", factory, typeof(FileTranfer)));
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {
        
        }

        protected void Application_End(object sender, EventArgs e)
        {
        }
    }
}
