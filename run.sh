#!/usr/bin/env bash
# bash run.sh start : builds and starts the program: http://127.0.0.1:8080/DZService1 and /FileTranfer,
#                     with MariaDB, the SQL Server stand-in (127.0.0.1:1433) and Azurite (127.0.0.1:10000)
# bash run.sh test  : installs what is needed, starts the program and runs the tests
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run

install() {
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-fastcgi-server4 nginx-light mariadb-server
    npm ci --no-audit --no-fund
}

wait_port() {
    for i in $(seq 120); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return; sleep 1; done
    echo "nothing listens on port $1" >&2; return 1
}

start() {
    dotnet build src -nologo -v q
    dotnet build stubs/SqlServer -nologo -v q
    pkill -f 'fastcgi-mono-server4|azurite-blob|SqlServer.dll|nginx: master process nginx -p .*/\.run/' || true
    sleep 1
    mkdir -p "$RUN/tmp" "$RUN/azurite"

    # MariaDB, with the database and user that ECONNET in web.config names
    service mariadb start
    cs=$(grep -o 'name="ECONNET" connectionString="[^"]*"' src/web.config)
    get() { echo "$cs" | grep -oP "$1=\K[^;\"]*"; }
    mariadb -e "CREATE DATABASE IF NOT EXISTS \`$(get 'Initial Catalog')\`;
        CREATE USER IF NOT EXISTS '$(get 'User ID')'@'%' IDENTIFIED BY '$(get Password)';
        GRANT ALL ON \`$(get 'Initial Catalog')\`.* TO '$(get 'User ID')'@'%';"

    nohup dotnet stubs/SqlServer/bin/SqlServer.dll > "$RUN/sqlserver.log" 2>&1 &
    nohup node_modules/.bin/azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$RUN/azurite" --skipApiVersionCheck > "$RUN/azurite.log" 2>&1 &
    nohup fastcgi-mono-server4 /applications=/:"$ROOT/src/" /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
    nginx -p "$RUN/" -c "$ROOT/nginx.conf"
    wait_port 1433; wait_port 10000; wait_port 9000; wait_port 8080
}

case "$1" in
    start) start ;;
    test)
        install
        start
        mariadb "$(cd src && grep -oP 'Initial Catalog=\K[^;"]*' web.config)" < tests/schema.sql
        dotnet test tests -nologo
        ;;
    *) echo "usage: bash run.sh start|test" >&2; exit 2 ;;
esac
