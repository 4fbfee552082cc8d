#!/bin/sh
# Builds both programs and the Windows stand-in (stubs/) into out/.
set -e
cd "$(dirname "$0")"
for project in TransferFolderTool/TransferFolderTool.csproj DesktopCapture/DesktopCapture.csproj; do
  dotnet build -nologo -v q "$project" -o out
done
gcc -shared -fPIC -O2 -Wall -o out/libwin32stub.so stubs/win32.c -lX11
for program in TransferFolderTool DesktopCapture; do cp stubs/dllmap.config "out/$program.exe.config"; done
