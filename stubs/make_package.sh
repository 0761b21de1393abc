#!/bin/sh
# Stand-in for the firmware release process: zips a product folder (package.xml and the component
# files it names) into Firmware.zip and signs it with the test key as Firmware.zip.sig.
# Usage: stubs/make_package.sh <product folder> <output folder>
set -e
key="$(cd "$(dirname "$0")" && pwd)/TestSigningKey.pem"
out="$(cd "$2" && pwd)"
cd "$1"
rm -f "$out/Firmware.zip"
python3 -m zipfile -c "$out/Firmware.zip" *
openssl dgst -sha256 -sign "$key" -out "$out/Firmware.zip.sig" "$out/Firmware.zip"
