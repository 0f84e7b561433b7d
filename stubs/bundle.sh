#!/usr/bin/env bash
# Bundles both programs from bin/ (built first) with Mono's mkbundle into native executables named
# Print.Events.exe and Print.Events.WatchDog.exe in one folder (default bundle/), with appsettings.json
# and the native stand-ins. Mono names a bundled program's process after its file, as Windows does,
# so the two find each other by process name (under `mono` every process is named mono-sgen).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
out=${1:-$top/bundle}

# mkbundle's own dependency scan stops at the WPF assemblies Mono lacks (System.Printing, ...), so the
# assemblies to embed are gathered here; a reference that no folder holds is left out.
assemblies() {
    local -A seen=()
    local queue=("$@") file name dir
    while [ ${#queue[@]} -gt 0 ]; do
        file=${queue[0]}
        queue=("${queue[@]:1}")
        [ -z "${seen[$file]:-}" ] || continue
        seen[$file]=1
        echo "$file"
        for name in $(monodis --assemblyref "$file" | sed -n 's/^\s*Name=//p'); do
            for dir in "$top/bin" /usr/lib/mono/4.5 /usr/lib/mono/4.5/Facades; do
                if [ -f "$dir/$name.dll" ]; then queue+=("$dir/$name.dll"); break; fi
            done
        done
    done
}
bundle() {
    mkbundle --simple --nodeps -o "$out/$1" $(assemblies "$top/bin/$1" "${@:2}") \
        --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config >/dev/null
}
mkdir -p "$out"
bundle Print.Events.exe "$top"/bin/SQLitePCLRaw.*.dll
bundle Print.Events.WatchDog.exe
cd "$top/bin"
cp appsettings.json CxStat64.dll Cx2Stat64.dll DS820Stat64.dll QW410Stat64.dll CyStat64.dll winspool.drv dbghelp.dll "$out/"
