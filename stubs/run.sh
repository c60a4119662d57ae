#!/usr/bin/env bash
# スタブサーバー（stubs/EduLibServer）とプログラムを今のディスプレイで起動する。先にビルドしておくこと。
# Mono の実行ファイルを TorveTia の名前で写して使う（二重起動の確認は、この名前のプロセスを探すため）。
cd "$(dirname "$0")/.." || exit 1
out=TorveTia/bin/Debug/net48
cp stubs/Config.ini "$out/Config.ini"
server=
if ! pgrep -f "EduLibServer.exe" >/dev/null; then
  mono stubs/EduLibServer/bin/Debug/net48/EduLibServer.exe &
  server=$!
  sleep 1
fi
[ -x "$out/TorveTia" ] || cp "$(readlink -f "$(command -v mono)")" "$out/TorveTia"
(cd "$out" && MONO_IOMAP=all MONO_TRACE_LISTENER=Console.Out ./TorveTia TorveTia.exe)
[ -z "$server" ] || kill "$server"
