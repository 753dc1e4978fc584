#!/usr/bin/env bash
# Starts the program from the app folder (build it first: dotnet build mChat.slnx) together with the
# stand-in servers of stubs/ on 127.0.0.1. On the first start it writes a Jaltevo.config that points
# ICQ, MMP, MSN and the web services at them, with accounts that exist there (a second account of each
# is the first one's contact). Without a display it runs under Xvfb.
set -u
cd "$(dirname "$0")/app" || exit 1
export MONO_IOMAP=all LD_LIBRARY_PATH=.   # backslash paths; the coredll stand-in for the plug-ins too
mono stubs/OscarServer.exe 5190 5191 100001:secret1:Alice:100002 100002:secret2:Bob:100001 & pids=$!
mono stubs/MmpServer.exe 2042 2041 alice@mail.ru:secret1:Alice:bob@mail.ru bob@mail.ru:secret2:Bob:alice@mail.ru & pids="$pids $!"
mono stubs/MsnServer.exe 1863 1865 1866 alice@msn.test:secret1:Alice:bob@msn.test bob@msn.test:secret2:Bob:alice@msn.test & pids="$pids $!"
mono stubs/EvtetoWeb.exe 8088 alice:secret1 & pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
[ -f Jaltevo.config ] || cat > Jaltevo.config <<'CFG'
icq_server=127.0.0.1
icq_serverport=5190
icq_uin=100001
icq_password=secret1
mmp_server=127.0.0.1
mmp_serverport=2042
mmp_uin=alice@mail.ru
mmp_password=secret1
msn_server=127.0.0.1
msn_serverport=1863
msn_nexus_url=http://127.0.0.1:1866/rdr/pprdr.asp
msn_login_url=http://127.0.0.1:1866/login2.srf
msn_passport=alice@msn.test
msn_password=secret1
interface_evteto_url=http://127.0.0.1:8088/jaltevo_con.php
interface_update_url=http://127.0.0.1:8088/checkinstall.php
interface_evteto_login=alice
interface_evteto_pass=secret1
interface_always_show_inputbox=True
CFG
sleep 2
if [ -n "${DISPLAY:-}" ]; then mono mChat.exe; else xvfb-run -a mono mChat.exe; fi
