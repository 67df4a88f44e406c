# Builds the stand-in device and the solution, and runs the tests under Mono and Xvfb (see README.md).

STUBS := stubs/libwinusb.so stubs/libsetupapi.so stubs/libkernel32.so

export MONO_IOMAP := all
export LD_LIBRARY_PATH := $(CURDIR)/stubs$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))

.PHONY: build test run

$(STUBS): stubs/device.c
	gcc -std=c99 -D_GNU_SOURCE -Wall -Wextra -O2 -shared -fPIC -o $@ $< -lpthread

build: $(STUBS)
	dotnet build JaldeRa.sln

test: build
	xvfb-run -a dotnet test JaldeRa.sln --no-build

# Starts the window with the stand-in devices: on $DISPLAY, or under xvfb-run when there is none.
# make run ARGS=/dev shows the debug box.
run: build
	cd src/JaldeRa/bin/Debug/net48 && \
	if [ -n "$$DISPLAY" ]; then mono JaldeRa.exe $(ARGS); else xvfb-run -a mono JaldeRa.exe $(ARGS); fi
