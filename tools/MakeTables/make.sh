#!/bin/sh
# Rebuilds src/Data/*.dat and src/Data/*.aal from the listings in data/ (run from anywhere).
# The tables are written first; the library is then rebuilt so it embeds them, and the library
# files are written by the library's own code with those tables loaded.
set -e
cd "$(dirname "$0")/../.."
export MONO_IOMAP=all
exe=tools/MakeTables/bin/Debug/net48/MakeTables.exe
dotnet build tools/MakeTables/MakeTables.csproj -nologo -v q
mono $exe tables data src/Data
dotnet build tools/MakeTables/MakeTables.csproj -nologo -v q
mono $exe libraries data src/Data
dotnet build tools/MakeTables/MakeTables.csproj -nologo -v q
mono $exe check
