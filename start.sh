#!/usr/bin/env bash
# Builds the module and serves stubs/site through it on http://127.0.0.1:8080/ until stopped (Ctrl-C).
# The log and the event log land in run/.
set -e
cd "$(dirname "$0")"
root=$PWD
run=$PWD/run
dotnet build -nologo -v q EPGFBA.slnx
rm -rf "$run"
mkdir -p stubs/site/bin "$run/eventlog"
cp src/EPGFBA/bin/Debug/net48/*.dll stubs/IISPipeline/bin/Debug/net48/IISPipeline.dll stubs/site/bin/
password=$(cat stubs/certs/password.txt)
for cert in binding signing; do
    certmgr -add -c -m -p "$password" My stubs/certs/$cert.pfx > /dev/null
    certmgr -importKey -c -m -p "$password" My stubs/certs/$cert.pfx > /dev/null
done
cat > "$run/nginx.conf" <<CONF
pid $run/nginx.pid;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $root/stubs/site;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_param INSTANCE_ID 1;
            fastcgi_index Default.aspx;
            fastcgi_pass 127.0.0.1:9080;
        }
    }
}
CONF
export MONO_EVENTLOG_TYPE=local:$run/eventlog APPLICATIONHOST_CONFIG=$root/stubs/applicationHost.config
trap 'kill $(jobs -p) 2> /dev/null' EXIT
trap exit INT TERM
fastcgi-mono-server4 /applications=/:$root/stubs/site /socket=tcp:127.0.0.1:9080 &
nginx -c "$run/nginx.conf" -e "$run/nginx.log" -g 'daemon off;' &
wait
