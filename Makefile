# Builds the solution and runs its tests under Mono and Xvfb (see README.md).

export MONO_IOMAP := all

.PHONY: build test

build:
	dotnet build JaldeRa.sln

test: build
	xvfb-run -a dotnet test JaldeRa.sln --no-build
