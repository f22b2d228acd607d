#!/usr/bin/env bash
# Builds the RenlaTo setup (ZenroNia) with its payload:
#   1. publishes RenlaTo for win-x64; it references the SensorHelper (RenlaTo.SensorHelper), so
#      RenlaTo.SensorHelper.exe is published beside RenlaTo.exe,
#   2. zips that folder into the payload,
#   3. publishes the setup as one self-contained exe with the payload embedded.
# Exit codes: 0 setup made, 1 RenlaTo or the setup failed to publish.
set -euo pipefail

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
out="$root/artifacts/setup"
payload="$out/payload"
payload_zip="$out/payload.zip"
configuration="${CONFIGURATION:-Release}"
publish=(-c "$configuration" -r win-x64 --self-contained true -p:DebugType=None -nologo -v q)

rm -rf "$out"
mkdir -p "$payload"

echo "Publishing RenlaTo ..."
if ! dotnet publish "$root/RenlaTo/RenlaTo.csproj" "${publish[@]}" -o "$payload" >"$out/RenlaTo.log" 2>&1 \
    || [[ ! -f "$payload/RenlaTo.exe" || ! -f "$payload/RenlaTo.SensorHelper.exe" ]]; then
    echo "error: RenlaTo did not publish; see $out/RenlaTo.log" >&2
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
if ! dotnet publish "$root/ZenroNia/ZenroNia.csproj" "${publish[@]}" \
    -p:PayloadZip="$payload_zip" -p:EnableCompressionInSingleFile=true -o "$out/bin" >"$out/Setup.log" 2>&1; then
    echo "error: the setup did not publish; see $out/Setup.log" >&2
    exit 1
fi

# The embedded resource is checked in the compiled assembly (the bundle itself is compressed).
assembly="$root/ZenroNia/obj/$configuration/net10.0-windows/win-x64/ZenroNia.dll"
if ! grep -q "ZenroNia.Payload.zip" "$assembly"; then
    echo "error: the payload is not embedded in $assembly" >&2
    exit 1
fi

cp "$out/bin/ZenroNia.exe" "$out/RenlaTo-Setup.exe"
echo "Setup: $out/RenlaTo-Setup.exe ($(du -h "$out/RenlaTo-Setup.exe" | cut -f1))"
