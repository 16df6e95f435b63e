# Builds every part, stand-in and C library into build/ (git-ignored); `make test` runs the tests.
BUILD := $(CURDIR)/build

.PHONY: all test clean native
all: native
	dotnet build GMP.sln -nologo -v:q

include stubs/Win32/native.mk

test: all
	bash tests/run-tests.sh

clean:
	rm -rf $(BUILD)
