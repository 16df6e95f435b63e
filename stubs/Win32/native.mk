# Native code: the Windows API stand-in (libwin32.so) and the project's native helpers built on it
# (libAlvozaNativeUtils.so, libSetupNativeUtils.so). Included by the root Makefile; `make native`
# builds them into $(BUILD)/bin, beside the assemblies whose dllmaps name them.
NATIVE_ROOT := $(abspath $(dir $(lastword $(MAKEFILE_LIST)))../..)
BUILD ?= $(NATIVE_ROOT)/build
NATIVE_BIN := $(BUILD)/bin
NATIVE_CFLAGS := -std=gnu11 -O2 -Wall -fPIC -fshort-wchar -I$(NATIVE_ROOT)/stubs/Win32/include
NATIVE_HEADERS := $(wildcard $(NATIVE_ROOT)/stubs/Win32/include/*.h)

.PHONY: native
native: $(NATIVE_BIN)/libwin32.so $(NATIVE_BIN)/libAlvozaNativeUtils.so $(NATIVE_BIN)/libSetupNativeUtils.so

$(NATIVE_BIN)/libwin32.so: $(NATIVE_ROOT)/stubs/Win32/win32.c $(NATIVE_HEADERS)
	mkdir -p $(NATIVE_BIN)
	gcc $(NATIVE_CFLAGS) -shared -Wl,-soname,libwin32.so -o $@ $< -lpthread

$(NATIVE_BIN)/libAlvozaNativeUtils.so: $(NATIVE_ROOT)/Alvoza/native/AlvozaNativeUtils.c $(NATIVE_BIN)/libwin32.so $(NATIVE_HEADERS)
	gcc $(NATIVE_CFLAGS) -shared -o $@ $< -L$(NATIVE_BIN) -lwin32 -Wl,-rpath,'$$ORIGIN'

$(NATIVE_BIN)/libSetupNativeUtils.so: $(NATIVE_ROOT)/BaseSetupCustomAction/native/SetupNativeUtils.c $(NATIVE_BIN)/libwin32.so $(NATIVE_HEADERS)
	gcc $(NATIVE_CFLAGS) -shared -o $@ $< -L$(NATIVE_BIN) -lwin32 -Wl,-rpath,'$$ORIGIN'
