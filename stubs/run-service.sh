#!/usr/bin/env bash
# Starts the stand-in server and, against it, the service under mono-service (after a build of the
# solution). Logs: run/standin.log and run/<service tag>/OTBSurvey.log; the service's
# pid is in run/otbsurvey.lock, and `kill $(cat run/otbsurvey.lock)` stops it through OnStop; the
# server's pid is in run/standin.pid, and a new run stops the server that the last one started.
# TORRITIX_SERVICE_TAG is the device's service tag; PORT the stand-in server's port.
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-8900}
export TORRITIX_SERVICE_TAG=${TORRITIX_SERVICE_TAG:-ABC1234}
# Each device (service tag) has its own copy of the built service, and so its own state and log.
SERVICE=$PWD/run/$TORRITIX_SERVICE_TAG
mkdir -p "$SERVICE"
cp -r OTBSurvey/bin/Debug/net48/. stubs/OTBSTray/bin/Debug/net48/OTBSTray.exe "$SERVICE/"

csharp -e "var key = @\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Torritix\\Torritix Customer Connect\";
Microsoft.Win32.Registry.SetValue(key, \"DawsServerUrl\", \"http://127.0.0.1:$PORT/Action/LogEvent\");
Microsoft.Win32.Registry.SetValue(key, \"WebApiUrl\", \"http://127.0.0.1:$PORT/api/\");
Microsoft.Win32.Registry.SetValue(key, \"PlatinumWebSvcEndPoint\", \"http://127.0.0.1:$PORT/\");"

if [ -f run/standin.pid ]; then
  kill "$(cat run/standin.pid)" 2>/dev/null || true
  while kill -0 "$(cat run/standin.pid)" 2>/dev/null; do sleep 0.2; done
fi
(cd stubs/StandInServer/bin/Debug/net48 && exec mono StandInServer.exe port=$PORT $STANDIN_SETTINGS \
  "files=data;../../../../OTBSurveyFrame/bin/Debug/net48;../../../../Installer/bin/Debug/net48" </dev/null >>"$OLDPWD/run/standin.log" 2>&1 &
  echo $! >run/standin.pid)
sleep 2

export APPLICATIONINSIGHTS_CONNECTION_STRING="InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:$PORT/"
# A service process that ended without OnStop (as after an upgrade) leaves its lock behind.
if [ -f run/otbsurvey.lock ] && ! kill -0 "$(cat run/otbsurvey.lock)" 2>/dev/null; then rm run/otbsurvey.lock; fi
mono-service -l:"$PWD/run/otbsurvey.lock" -d:"$SERVICE" "$SERVICE/OTBSurvey.exe"
