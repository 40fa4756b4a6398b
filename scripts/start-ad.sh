#!/usr/bin/env bash
# Starts the Active Directory that the tests and the example talk to: a Samba AD domain controller
# on loopback, a fresh domain EXAMPLE.TEST every run, with alice and bob in OU=Staff.
set -euo pipefail
dir=/tmp/ldapmodule-ad
if ! dpkg -s samba-ad-dc samba-ad-provision >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq samba-ad-dc samba-ad-provision >/dev/null
fi
if [ -f "$dir/samba.pid" ]; then
    pid=$(cat "$dir/samba.pid")
    kill "$pid" 2>/dev/null || true
    while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
rm -rf "$dir"
samba-tool domain provision --targetdir="$dir" --realm=EXAMPLE.TEST --domain=EXAMPLE --host-name=dc1 \
    --server-role=dc --dns-backend=NONE --quiet --adminpass='Adm1n!Pass' --option="interfaces=lo" \
    --option="bind interfaces only=yes" --option="pid directory=$dir" --option="server services=ldap" >/dev/null
conf="$dir/etc/smb.conf"
samba-tool domain passwordsettings set --account-lockout-threshold=3 -s "$conf" >/dev/null
samba-tool ou create OU=Staff -s "$conf" >/dev/null
samba-tool user create alice 'Al1ce!Pass' --userou=OU=Staff -s "$conf" >/dev/null
samba-tool user create bob 'B0b!Pass' --userou=OU=Staff -s "$conf" >/dev/null
samba -s "$conf" -D
for _ in $(seq 100); do
    (exec 3<>/dev/tcp/127.0.0.1/636) 2>/dev/null && { echo "Samba AD is up on localhost (389, 636, 3269)"; exit 0; }
    sleep 0.3
done
echo "Samba AD did not answer on port 636" >&2
exit 1
