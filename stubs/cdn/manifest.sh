#!/usr/bin/env bash
# Part of the stand-in release CDN (see start.sh): writes a release folder's manifest.json in the form that
# Gallaro.Core's CdnManifest reads, computed from the files in it: version as Unix milliseconds, generated,
# appVersion, and each file's real size and sha256 (gz false).
# Usage: manifest.sh RELEASE_DIR APP_VERSION
set -euo pipefail
dir=$1 app_version=$2
cd "$dir"
entries=()
for f in *; do
  [ -f "$f" ] && [ "$f" != manifest.json ] || continue
  entries+=("    \"$f\": { \"size\": $(stat -c %s "$f"), \"sha256\": \"$(sha256sum "$f" | cut -d' ' -f1)\", \"gz\": false }")
done
{
  printf '{\n  "version": %s,\n  "generated": "%s",\n  "appVersion": "%s",\n  "files": {\n' \
    "$(date +%s%3N)" "$(date -u '+%Y-%m-%dT%H:%M:%SZ')" "$app_version"
  (IFS=$'\n'; echo "${entries[*]}" | sed '$!s/$/,/')
  printf '  }\n}\n'
} > manifest.json.tmp
mv manifest.json.tmp manifest.json
