#!/usr/bin/env bash
# Prepares the stand-ins of stubs/ and runs the given command with them (VeldeTo's stubs/):
#   bash stubs/run.sh mono ValbeBex/bin/Debug/net48/VeldeTo-Server-Manager.exe
# It builds the kernel32 library, the Minecraft server jar, the SteamCMD stand-in and the covers
# into stubs/build/, starts the web stand-in on a free loopback port and sets the environment:
# PATH (the Windows programs in stubs/bin), COMSPEC, MONO_CONFIG (kernel32), STEAMCMD_DEPOTS and
# the four addresses VELDETO_PAPER_API, VELDETO_STEAMCMD_ZIP, VELDETO_STEAM_STORE_API and
# VELDETO_STEAM_COVERS. The web stand-in ends with the command, whose exit code it returns.
set -e
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
build=$stubs/build
rm -rf "$build/web"
mkdir -p "$build/classes" "$build/web/paper" "$build/web/covers" "$build/web/store"

gcc -shared -fPIC -O2 -o "$build/libkernel32.so" "$stubs/kernel32.c"
sed "/<dllmap dll=\"i:kernel32.dll\">/a\\
\t\t<dllentry dll=\"$build/libkernel32.so\" name=\"GetSystemTimes\" target=\"GetSystemTimes\"/>\\
\t\t<dllentry dll=\"$build/libkernel32.so\" name=\"GlobalMemoryStatusEx\" target=\"GlobalMemoryStatusEx\"/>" /etc/mono/config > "$build/mono-config"

javac -nowarn -d "$build/classes" "$stubs/MinecraftServer.java" "$stubs/StandInWeb.java"
jar cfe "$build/minecraft-server.jar" MinecraftServer -C "$build/classes" MinecraftServer.class
for version in 1.21.4 1.21 1.20.6; do cp "$build/minecraft-server.jar" "$build/web/paper/paper-$version.jar"; done
mcs -nologo -r:Mono.Posix -out:"$build/steamcmd.exe" "$stubs/steamcmd.cs"
jar cfM "$build/web/steamcmd.zip" -C "$build" steamcmd.exe
cp "$stubs"/web/store/*.json "$build/web/store/"
java -cp "$build/classes" StandInWeb covers "$build/web/covers" 252490 892970

rm -f "$build/web.port"
java -cp "$build/classes" StandInWeb serve "$build/web" "$build/web.port" &
web=$!
trap 'kill $web 2>/dev/null' EXIT
for _ in $(seq 100); do [ -s "$build/web.port" ] && break; sleep 0.1; done
address=http://127.0.0.1:$(cat "$build/web.port")

export PATH=$stubs/bin:$PATH COMSPEC=$stubs/bin/cmd.exe MONO_CONFIG=$build/mono-config STEAMCMD_DEPOTS=$stubs/depots
export VELDETO_PAPER_API=$address/paper/v3/projects/paper VELDETO_STEAMCMD_ZIP=$address/steamcmd/steamcmd.zip
export VELDETO_STEAM_STORE_API="$address/store/api/appdetails?appids=" VELDETO_STEAM_COVERS=$address/covers/
set +e
"$@"
