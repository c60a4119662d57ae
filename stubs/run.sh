#!/usr/bin/env bash
# スタブサーバー（stubs/EduLibServer）とプログラムを今のディスプレイで起動する。先にビルドしておくこと。
# プログラムは "TorveTia" の名前で動かす（Mono では二重起動の確認がこの名前で他のプロセスを探すため）。
cd "$(dirname "$0")/.." || exit 1
out=001_TorveTia/bin/Debug/net48
cp stubs/Config.ini "$out/Config.ini"
server=
if ! pgrep -f "EduLibServer.exe" >/dev/null; then
  mono stubs/EduLibServer/bin/Debug/net48/EduLibServer.exe &
  server=$!
  sleep 1
fi
(cd "$out" && MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out exec -a TorveTia mono TorveTia.exe)
[ -z "$server" ] || kill "$server"
