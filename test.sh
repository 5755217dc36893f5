#!/bin/bash
# Builds (unless --no-build is given) and runs every test of the solution.
set -e
cd "$(dirname "$0")"
dotnet test DevTools.sln -c Release "$@"
