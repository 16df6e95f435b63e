#!/usr/bin/env bash
# Starts a program of this project here as its user would on Windows, with the stand-ins it needs:
#   ./run.sh DumpDB | AddGroupsToGMP | ChangeOutlookSetting | ManageErrorLog [args]
#   ./run.sh install | uninstall | example
# Run state (directory data, registry, databases, mail, site folder) lives in $GMP_STATE
# (state/ by default), made from stubs/data when missing. Needs root (accounts, port 25).
set -euo pipefail
# The state is this machine's: every account writes it, as on Windows.
umask 000
ROOT=$(cd "$(dirname "$0")" && pwd)
BIN=$ROOT/build/bin
STATE=${GMP_STATE:-$ROOT/state}
SQL_PORT=${GMP_SQL_PORT:-1433}
SERVICE_ACCOUNT='CORP\gmpsvc'
INSTALLER_ACCOUNT='CORP\Administrator'
export MONO_IOMAP=all MONO_REGISTRY_PATH=$STATE/registry NTLM_USER_FILE=$ROOT/stubs/data/ntlm_users \
    DIRECTORY_DATA_FILE=$STATE/directory.ldif

password() { grep "^CORP:${1#CORP\\}:" "$NTLM_USER_FILE" | cut -d: -f3; }
# NTLM (gss-ntlmssp) logs a client in as the first account of its file: one file per account.
ntlm_file() { echo "$STATE/ntlm_${1#CORP\\}"; }

# The Linux accounts named like the Windows ones, so that Mono and NTLM see them.
ensure_accounts() {
    for account in "$SERVICE_ACCOUNT" "$INSTALLER_ACCOUNT"; do
        id "$account" >/dev/null 2>&1 || useradd --badname -M -d /nonexistent -s /usr/sbin/nologin "$account"
    done
}

prepare_state() {
    [ -f "$STATE/directory.ldif" ] && return
    mkdir -p "$STATE"/{site/bin/x64,site/bin/x86,site/log,wwwroot,mail,sql,registry/LocalMachine/software/microsoft/asp.net/2.0.50727.0}
    sed "s#\$STATE#$STATE#g" "$ROOT/stubs/data/directory.ldif" > "$STATE/directory.ldif"
    cp "$BIN/libAlvozaNativeUtils.so" "$STATE/site/bin/x64/AlvozaNativeUtils.dll"
    cp "$BIN/libAlvozaNativeUtils.so" "$STATE/site/bin/x86/AlvozaNativeUtils.dll"
    # Where ASP.NET 2.0 is installed: the folder of the aspnet_regiis stand-in. The code appends
    # "\aspnet_regiis.exe"; the trailing "/." keeps Mono's folder of the program at $BIN.
    printf '<values>\n<value name="Path"\ntype="string">%s/.</value>\n</values>\n' "$BIN" \
        > "$STATE/registry/LocalMachine/software/microsoft/asp.net/2.0.50727.0/values.xml"
    for account in "$SERVICE_ACCOUNT" "$INSTALLER_ACCOUNT"; do
        { grep "^CORP:${account#CORP\\}:" "$NTLM_USER_FILE"; grep -v "^CORP:${account#CORP\\}:" "$NTLM_USER_FILE"; } \
            > "$(ntlm_file "$account")"
    done
    chmod -R a+rwX "$STATE"
}

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

start_servers() {
    if ! listening "$SQL_PORT"; then
        nohup dotnet "$ROOT/build/SqlServer/SqlServer.dll" --port "$SQL_PORT" --data "$STATE/sql" \
            --admin "$INSTALLER_ACCOUNT" > "$STATE/sqlserver.log" 2>&1 &
        echo $! > "$STATE/sqlserver.pid"
    fi
    if ! listening 25; then
        nohup mono "$BIN/Smtp.exe" "$STATE/mail" 25 > "$STATE/smtp.log" 2>&1 &
        echo $! > "$STATE/smtp.pid"
    fi
    for _ in $(seq 50); do listening "$SQL_PORT" && listening 25 && return; sleep 0.2; done
    echo "The stand-in servers did not start; see $STATE/*.log" >&2
    exit 1
}

as_account() {
    local account=$1; shift
    runuser -u "$account" -- env MONO_IOMAP="$MONO_IOMAP" MONO_REGISTRY_PATH="$MONO_REGISTRY_PATH" \
        NTLM_USER_FILE="$(ntlm_file "$account")" DIRECTORY_DATA_FILE="$DIRECTORY_DATA_FILE" "$@"
}

installers() {
    local db=localhost
    [ "$SQL_PORT" = 1433 ] || db="localhost,$SQL_PORT"
    as_account "$INSTALLER_ACCOUNT" mono "$BIN/InstallUtil.exe" "$@" /SITE=/LM/W3SVC/1 /VDIR=GMP "/TARGETDIR=$STATE/site" \
        "/SA=$SERVICE_ACCOUNT" "/PW=$(password "$SERVICE_ACCOUNT")" "/DB=$db" "$BIN/$INSTALLER"
}

command=${1:-}
[ -n "$command" ] || { sed -n '2,6p' "$0"; exit 2; }
shift
ensure_accounts
prepare_state
start_servers
case "$command" in
    install)
        INSTALLER=BaseSetupCustomAction.dll installers
        INSTALLER=GMDBSetup.dll installers ;;
    uninstall)
        # In the reverse order: the database's uninstall finds the site through the registry
        # key that the site's uninstall removes.
        INSTALLER=GMDBSetup.dll installers /u
        INSTALLER=BaseSetupCustomAction.dll installers /u ;;
    example)
        [ -f "$STATE/sql/GMDB.db" ] || "$0" install
        as_account "$SERVICE_ACCOUNT" mono "$BIN/Example.exe" "$@" ;;
    DumpDB|AddGroupsToGMP|ChangeOutlookSetting|ManageErrorLog)
        [ -f "$STATE/sql/GMDB.db" ] || "$0" install
        as_account "$SERVICE_ACCOUNT" mono "$BIN/$command.exe" "$@" ;;
    *)
        echo "Unknown program: $command" >&2; exit 2 ;;
esac
