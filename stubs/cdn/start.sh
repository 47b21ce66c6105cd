#!/usr/bin/env bash
# Stand-in for the release CDN (cdn.releases-host.example, cdn.updates.example) and the Adoptium assets API
# (api.adoptium.net), which cannot be reached here. Run as root; safe to run again. It makes a local CA and a
# server certificate for the three names (openssl), has this machine trust the CA, maps the names to 127.0.0.1 in
# /etc/hosts, publishes the sample releases built from the files beside it, and starts serve.py on 127.0.0.1:443
# in the background.
#   start.sh                        all of the above, each sample release at version 1.0.0
#   start.sh publish KIND VERSION   publishes the sample release KIND (launcher, game or prelauncher) at VERSION,
#                                   also while the server runs
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/var/lib/gallaro-cdn
www=$state/www
names=(cdn.releases-host.example cdn.updates.example api.adoptium.net)

# Builds a sample release from the sources beside this script, then writes its manifest.
publish() {
  local kind=$1 version=$2 dir=$www/Releases/$1 build name
  build=$(mktemp -d)
  rm -rf "$dir"
  mkdir -p "$dir"
  case $kind in
    launcher|prelauncher)
      name=Gallaro.Launcher
      [ "$kind" = prelauncher ] && name=Gallaro.PreLauncher
      sed "s/@VERSION@/$version/" "$here/$name" > "$build/$name"
      chmod 755 "$build/$name"
      for rid in linux-x64 linux-arm64; do
        (cd "$build" && python3 -m zipfile -c "$dir/$name-$version-$rid.zip" "$name")
      done ;;
    game)
      printf 'stand-in game client %s\n' "$version" > "$dir/GallaroOnline-Protected.jar"
      printf '{ "version": "%s", "hash": "%s" }\n' "$version" \
        "$(sha256sum "$dir/GallaroOnline-Protected.jar" | cut -d' ' -f1)" > "$dir/patch_info.json" ;;
    *) echo "unknown release: $kind (launcher, game or prelauncher)"; exit 2 ;;
  esac
  rm -rf "$build"
  bash "$here/manifest.sh" "$dir" "$version"
  echo "published Releases/$kind $version"
}

# The JRE .tar.gz, one top folder holding bin/java, and the assets API's answer that points at it.
publish_jre() {
  local build answer=$www/v3/assets/latest/21 name=OpenJDK21U-jre-stand-in.tar.gz
  build=$(mktemp -d)
  mkdir -p "$build/jdk-21-jre/bin" "$answer" "$www/files"
  cp "$here/java" "$build/jdk-21-jre/bin/java"
  tar -czf "$www/files/$name" -C "$build" jdk-21-jre
  rm -rf "$build"
  printf '[ { "release_name": "jdk-21-stand-in", "binary": { "package": { "link": "https://api.adoptium.net/files/%s", "checksum": "%s", "name": "%s", "size": %s } } } ]\n' \
    "$name" "$(sha256sum "$www/files/$name" | cut -d' ' -f1)" "$name" "$(stat -c %s "$www/files/$name")" > "$answer/hotspot"
  echo "published the JRE answer of the assets API"
}

if [ "${1:-}" = publish ]; then
  publish "$2" "$3"
  exit 0
fi

[ "$(id -u)" = 0 ] || { echo "start.sh: run it as root"; exit 1; }
command -v openssl >/dev/null && command -v update-ca-certificates >/dev/null \
  || { apt-get update -qq && apt-get install -y -qq openssl ca-certificates; }
mkdir -p "$state"
cd "$state"
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt \
    -subj "/CN=Gallaro stand-in CDN CA" 2>/dev/null
  rm -f server.crt
fi
if [ ! -f server.crt ]; then
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=${names[0]}" 2>/dev/null
  echo "subjectAltName=$(printf 'DNS:%s,' "${names[@]}" | sed 's/,$//')" > san.ext
  openssl x509 -req -days 825 -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial \
    -extfile san.ext -out server.crt 2>/dev/null
fi
cp ca.crt /usr/local/share/ca-certificates/gallaro-stand-in-cdn.crt
update-ca-certificates >/dev/null
grep -q '# gallaro stand-in cdn' /etc/hosts || echo "127.0.0.1 ${names[*]} # gallaro stand-in cdn" >> /etc/hosts

for kind in launcher game prelauncher; do publish "$kind" 1.0.0; done
publish_jre

if [ -f server.pid ] && kill -0 "$(cat server.pid)" 2>/dev/null; then
  echo "the server already runs"
else
  nohup python3 "$here/serve.py" "$www" server.crt server.key > server.log 2>&1 &
  echo $! > server.pid
  sleep 1
  kill -0 "$(cat server.pid)" || { cat server.log; exit 1; }
fi
echo "serving $www for ${names[*]} on https://127.0.0.1:443"
echo "stop it with: kill \$(cat $state/server.pid)"
