#!/usr/bin/env bash
# Builds the RenlaTo setup (001_ZenroNia) with its payload:
#   1. publishes RenlaTo (003_RenlaTo) and the SensorHelper (002_part) for win-x64 into one folder,
#   2. zips that folder into the payload,
#   3. publishes the setup as one self-contained exe with the payload embedded.
# A part that does not publish is left out and reported; the setup is still made from the rest.
# Exit codes: 0 setup complete, 3 setup made but parts missing (it cannot install until they are
# there: Install needs RenlaTo.exe), 1 nothing to ship or the setup failed to publish.
set -euo pipefail

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
out="$root/artifacts/setup"
payload="$out/payload"
payload_zip="$out/payload.zip"
configuration="${CONFIGURATION:-Release}"
publish=(-c "$configuration" -r win-x64 --self-contained true -p:DebugType=None -nologo -v q)

rm -rf "$out"
mkdir -p "$payload"

missing=()
publish_part() {
    local name="$1" project="$2" expected="$3" log="$out/$1.log"
    echo "Publishing $name ..."
    if dotnet publish "$root/$project" "${publish[@]}" -o "$out/parts/$name" >"$log" 2>&1 \
        && [[ -f "$out/parts/$name/$expected" ]]; then
        cp -a "$out/parts/$name/." "$payload/"
        echo "  ok: $expected"
    else
        missing+=("$name")
        echo "  NOT published: $name ($expected missing; see $log)" >&2
    fi
}

publish_part SensorHelper 002_part/RenlaTo.SensorHelper.csproj RenlaTo.SensorHelper.exe
# RenlaTo publishes last so its files win where both parts ship the same runtime file.
publish_part RenlaTo 003_RenlaTo/RenlaTo.csproj RenlaTo.exe

if [[ -z "$(ls -A "$payload")" ]]; then
    echo "error: no part published, there is nothing to put into the setup." >&2
    exit 1
fi

# RenlaTo.exe sits at the zip root: install-info.json is written next to it.
python3 - "$payload" "$payload_zip" <<'PY'
import os, sys, zipfile
source, target = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, files in os.walk(source):
        for name in files:
            path = os.path.join(folder, name)
            archive.write(path, os.path.relpath(path, source).replace(os.sep, "/"))
PY
echo "Payload: $payload_zip ($(du -h "$payload_zip" | cut -f1))"

echo "Publishing the setup ..."
if ! dotnet publish "$root/001_ZenroNia/ZenroNia.csproj" "${publish[@]}" \
    -p:PayloadZip="$payload_zip" -p:EnableCompressionInSingleFile=true -o "$out/bin" >"$out/Setup.log" 2>&1; then
    echo "error: the setup did not publish; see $out/Setup.log" >&2
    exit 1
fi

# The embedded resource is checked in the compiled assembly (the bundle itself is compressed).
assembly="$root/001_ZenroNia/obj/$configuration/net10.0-windows/win-x64/ZenroNia.dll"
if ! grep -q "ZenroNia.Payload.zip" "$assembly"; then
    echo "error: the payload is not embedded in $assembly" >&2
    exit 1
fi

cp "$out/bin/ZenroNia.exe" "$out/RenlaTo-Setup.exe"
echo "Setup: $out/RenlaTo-Setup.exe ($(du -h "$out/RenlaTo-Setup.exe" | cut -f1))"
if (( ${#missing[@]} > 0 )); then
    echo "INCOMPLETE: not in the payload: ${missing[*]} (the setup installs only once RenlaTo.exe is in it)." >&2
    exit 3
fi
echo "Complete: RenlaTo and SensorHelper are in the setup."
