# make test: ビルドしてすべてのテストを実行する
# make run:  カレンダーサーバーの代役とプログラムを起動する
APP = src/bin/Debug/net48
OUT = tests/bin/Debug/net48
STUBENV = MONO_IOMAP=all LD_LIBRARY_PATH=$(CURDIR)/stubs/lib WINDIR=$(CURDIR)/stubs

test: stubs
	dotnet build tests/AlsaLor.Tests.csproj
	env $(STUBENV) xvfb-run -a sh -c "openbox >/dev/null 2>&1 & sleep 1; exec mono $(OUT)/xunit.console.exe $(OUT)/AlsaLor.Tests.dll -parallel none"

run: stubs
	dotnet build src/AlsaLor.csproj
	{ (cd $(APP) && env $(STUBENV) mono AlsaLor.exe); kill $$$$; } & exec python3 stubs/calserver.py stubs/schedule.txt

stubs: stubs/lib/libuser32.so stubs/lib/libwinmm.so

stubs/lib/lib%.so: stubs/%.c
	mkdir -p stubs/lib
	gcc -shared -fPIC -o $@ $<

.PHONY: test run stubs
