#!/usr/bin/env bash
# Runs the xunit tests under Mono as the service account, as the portal runs the library, on a
# fresh test state installed by ./run.sh install, with its own SQL Server stand-in.
set -uo pipefail
umask 000
cd "$(dirname "$0")/.."
export GMP_STATE=$PWD/build/teststate GMP_SQL_PORT=14330
# Ends the stand-in servers that run.sh started for a state, by the process ids it recorded there.
stop_servers() {
    local file pid
    for file in "$1"/sqlserver.pid "$1"/smtp.pid; do
        [ -f "$file" ] || continue
        pid=$(cat "$file")
        rm -f "$file"
        kill "$pid" 2>/dev/null || continue
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    done
}
# The SMTP stand-in listens on port 25, one per machine: the default run state's goes too.
stop_servers "$GMP_STATE"
stop_servers state
rm -rf "$GMP_STATE"
./run.sh install > "$PWD/build/teststate-install.log" 2>&1 || { cat build/teststate-install.log; stop_servers "$GMP_STATE"; exit 1; }
# Users of the seed that the tests act as through a Windows identity.
for account in 'CORP\aadmin' 'CORP\jdoe'; do
    id "$account" >/dev/null 2>&1 || useradd --badname -M -d /nonexistent -s /usr/sbin/nologin "$account"
done
rm -rf build/xunit && cp -r "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472" build/xunit
runuser -u 'CORP\gmpsvc' -- env GMP_STATE="$GMP_STATE" GMP_SQL_PORT="$GMP_SQL_PORT" MONO_IOMAP=all \
    MONO_REGISTRY_PATH="$GMP_STATE/registry" NTLM_USER_FILE="$GMP_STATE/ntlm_gmpsvc" \
    DIRECTORY_DATA_FILE="$GMP_STATE/directory.ldif" \
    mono build/xunit/xunit.console.exe build/bin/Tests.dll -noshadow -parallel none "$@" | tee build/test-output.txt
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' build/test-output.txt |
    while read -r total errors failed skipped; do
        echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
    done
stop_servers "$GMP_STATE"
exit $status
