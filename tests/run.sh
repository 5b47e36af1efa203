#!/usr/bin/env bash
# The one test command: builds the solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Library.sln
dotnet test tests/AlviZo.Tests --no-build
