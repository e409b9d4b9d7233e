# Sourced by start.sh and test.sh: makes and trusts the portal stand-in's certificate for localhost
# (once), builds and starts the stand-in in the background and stops it when the script ends.
# Uploads go to .portal/uploads (or $PORTAL_UPLOADS). One certificate serves every clone on the
# machine; its subject is new each time one is made, as Mono finds a trusted issuer by subject.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)
certs=/var/lib/selmemex-portal
mkdir -p "$root/.portal" "$certs"
if [ ! -f "$certs/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=Selmemex portal stand-in $(date +%s)/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
fi
if ! cmp -s "$certs/cert.pem" /usr/local/share/ca-certificates/selmemex-portal.crt; then
  cp "$certs/cert.pem" /usr/local/share/ca-certificates/selmemex-portal.crt
  update-ca-certificates >/dev/null 2>&1
fi
export PORTAL_UPLOADS=${PORTAL_UPLOADS:-$root/.portal/uploads}
rm -rf "$PORTAL_UPLOADS"
dotnet build -v q -nologo "$root/stubs/Portal/Portal.csproj" >/dev/null || exit 1
dotnet "$root/stubs/Portal/bin/Debug/net10.0/Portal.dll" "$root/stubs/Portal/portal.json" "$PORTAL_UPLOADS" 5443 \
  "$certs/cert.pem" "$certs/key.pem" > "$root/.portal/portal.log" 2>&1 &
portal_pid=$!
trap 'kill $portal_pid 2>/dev/null' EXIT
for i in $(seq 50); do grep -q "Portal stand-in on" "$root/.portal/portal.log" && break; sleep 0.2; done
