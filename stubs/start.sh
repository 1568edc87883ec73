#!/usr/bin/env bash
# Starts the stand-in for https://cylara.example, the maker's download server, which cannot be had
# here. Run as root. It makes a CA and a certificate for cylara.example (once, in stubs/keys),
# trusts the CA for Mono, points cylara.example at 127.0.0.1, fills stubs/served with the catalog,
# its stand-in apps and a Hub release (this setup built with a higher version), then serves that
# folder over HTTPS until stopped. A file changed in stubs/served is what the Hub gets next.
set -e
here=$(cd "$(dirname "$0")" && pwd)
keys=$here/keys
apps=$here/apps
served=$here/served
mkdir -p "$keys" "$apps"
if [ ! -f "$keys/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Cylara stand-in CA" \
        -keyout "$keys/ca.key" -out "$keys/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=cylara.example" \
        -keyout "$keys/server.key" -out "$keys/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:cylara.example\nextendedKeyUsage=serverAuth\n' > "$keys/server.ext"
    openssl x509 -req -in "$keys/server.csr" -CA "$keys/ca.crt" -CAkey "$keys/ca.key" -CAcreateserial \
        -days 825 -extfile "$keys/server.ext" -out "$keys/server.crt" 2>/dev/null
fi
cp "$keys/ca.crt" /usr/local/share/ca-certificates/cylara-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
grep -q '^127\.0\.0\.1 cylara\.example$' /etc/hosts || echo '127.0.0.1 cylara.example' >> /etc/hosts

mcs -target:winexe -r:System.Windows.Forms.dll -out:"$apps/StandInApp.exe" "$here/StandInApp.cs"
rm -rf "$served"
mkdir -p "$served/downloads/volt" "$served/downloads/cylara-files"
cp "$apps/StandInApp.exe" "$served/downloads/volt/VOLT.exe"
cp "$apps/StandInApp.exe" "$served/downloads/cylara-files/CylaraFiles.exe"
echo "VOLT stand-in: no third-party components." > "$served/downloads/volt/VOLT-notices.txt"

# package FOLDER FILE: the catalog's url, file, sha256 and size fields of one served file.
package() {
    local path=$served/downloads/$1/$2
    printf '"url": "https://cylara.example/downloads/%s/%s", "file": "%s", "sha256": "%s", "size": %s' \
        "$1" "$2" "$2" "$(sha256sum "$path" | cut -d' ' -f1)" "$(stat -c %s "$path")"
}
notice=$(package volt VOLT-notices.txt)
notice=${notice//\"url\"/\"noticeUrl\"}; notice=${notice//\"file\"/\"noticeFile\"}
notice=${notice//\"sha256\"/\"noticeSha256\"}; notice=${notice//\"size\"/\"noticeSize\"}
cat > "$served/downloads/catalog.json" <<JSON
{
  "apps": [
    { "id": "volt", "name": "VOLT", "summary": "Stand-in app served by the stand-in catalog.", "version": "1.0.0",
      "package": { $(package volt VOLT.exe), $notice } },
    { "id": "cylara-files", "name": "Cylara Files", "summary": "Stand-in app served by the stand-in catalog.", "version": "1.0.0",
      "package": { $(package cylara-files CylaraFiles.exe) } }
  ]
}
JSON
# The Hub release: this repository's setup, built with a higher version, and its manifest.
hub_version=1.6.0
dotnet build "$here/../AlviNixSetup/AlviNixSetup.csproj" -c Release -p:Version=$hub_version -v quiet -nologo
mkdir -p "$served/downloads/hub/$hub_version"
cp "$here/../AlviNixSetup/bin/Release/net48/AlviNixSetup.exe" "$served/downloads/hub/$hub_version/"
cat > "$served/downloads/hub-release.json" <<JSON
{ $(package hub/$hub_version AlviNixSetup.exe | sed 's/"file": "[^"]*", //'), "version": "$hub_version" }
JSON
exec python3 "$here/server.py" "$served" "$keys/server.crt" "$keys/server.key"
