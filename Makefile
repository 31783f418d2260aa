# make test: builds the Win32 stand-in, the program and its tests, and runs the tests under Mono
# and Xvfb. make run: builds, starts the profitability stand-in and the program on the example
# config (CONFIG=path for another one, ARGS for more arguments).
STUB_DIR := $(CURDIR)/stubs/win32
STUB := $(STUB_DIR)/libuser32.so
EXE := src/bin/Debug/net48/BtMinersInTray.exe
TESTS := tests/bin/Debug/net48/BtMinersInTray.Tests.dll
RUNNER = $(shell find $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)
CONFIG ?= $(dir $(EXE))BtMinersInTray.xml
PORT ?= 8420
MONO := LD_PRELOAD=$(STUB) LD_LIBRARY_PATH=$(STUB_DIR) mono --debug
XVFB := $(if $(DISPLAY),,xvfb-run -a -s "-screen 0 1024x768x24")

.PHONY: build test run clean

$(STUB): $(STUB_DIR)/win32.c
	gcc -shared -fPIC -Wall -O2 -o $@ $< -lX11 -lXss -lpthread

build: $(STUB)
	dotnet build tests -nologo -v q

test: build
	$(XVFB) env $(MONO) $(RUNNER) $(TESTS) -parallel none -noshadow

run: build
	python3 stubs/profitability/server.py $(PORT) & server=$$!; \
	$(XVFB) env $(MONO) $(EXE) $(CONFIG) $(ARGS); kill $$server

clean:
	rm -f $(STUB)
	rm -rf src/bin src/obj tests/bin tests/obj
