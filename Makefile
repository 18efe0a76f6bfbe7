# Builds bin/ as the game folder: the launcher beside the stand-ins of stubs/ and empty
# placeholders for the game's own files, which the launcher only checks for.
all: $(addprefix bin/,Launcher.exe PS2.exe liboleaut32.so COMDLG32.OCX COMCTL32.OCX \
	advdrv.dll Uran.dll CmDlgJP.dll CmCtlJP.dll)

bin/Launcher.exe: src/Launcher.cs | bin
	mcs -target:winexe -r:System.Windows.Forms.dll -out:$@ $<
bin/PS2.exe: stubs/PS2.cs | bin
	mcs -out:$@ $<
bin/liboleaut32.so: stubs/oleaut32.c | bin
	gcc -shared -fPIC -o $@ $<
bin/%.OCX: stubs/%.idl | bin
	x86_64-w64-mingw32-widl -t -o $@ $<
bin/%.dll: | bin
	touch $@
bin:
	mkdir -p bin

run: all
	mono bin/Launcher.exe
test: all
	xvfb-run -a bash tests/launch.sh
.PHONY: all run test
