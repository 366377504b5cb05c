#!/bin/bash
# Stands in for the customer's LDAP directory: starts Debian's OpenLDAP server (slapd) on
# 127.0.0.1 with the base DN dc=example,dc=test and loads every stubs/Ldap/*.ldif into it.
# Idempotent: a second call finds the server running and only adds entries not yet there.
#   LDAP_PORT  port to listen on (default 3389)
#   LDAP_DIR   folder for the configuration, data and pid file (default /tmp/cyvirel-slapd)
# Administrator: cn=admin,dc=example,dc=test with the password "secret"; anonymous reads are allowed.
set -u
HERE="$(cd "$(dirname "$0")" && pwd)"
PORT="${LDAP_PORT:-3389}"
DIR="${LDAP_DIR:-/tmp/cyvirel-slapd}"
BASE="dc=example,dc=test"
URL="ldap://127.0.0.1:$PORT"
SLAPD="$(command -v slapd || echo /usr/sbin/slapd)"

# One caller at a time (tests of several projects may call this together).
mkdir -p "$DIR"
exec 9>"$DIR/start.lock"
flock 9

running() { ldapsearch -x -H "$URL" -b "$BASE" -s base dn >/dev/null 2>&1; }

if running; then
	echo "slapd already running at $URL"
else
	[ -x "$SLAPD" ] || { echo "slapd is not installed (apt-get install -y slapd ldap-utils)" >&2; exit 1; }
	mkdir -p "$DIR/data"
	cat > "$DIR/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/nis.schema
include /etc/ldap/schema/inetorgperson.schema
modulepath /usr/lib/ldap
moduleload back_mdb
pidfile $DIR/slapd.pid
database mdb
suffix "$BASE"
rootdn "cn=admin,$BASE"
rootpw secret
directory $DIR/data
maxsize 104857600
access to * by * read
CONF
	"$SLAPD" -f "$DIR/slapd.conf" -h "$URL/" 9>&- || { echo "slapd did not start" >&2; exit 1; }
	for i in $(seq 1 50); do
		ldapsearch -x -H "$URL" -b "" -s base >/dev/null 2>&1 && break
		sleep 0.2
	done
	printf 'dn: %s\nobjectClass: dcObject\nobjectClass: organization\ndc: example\no: Example\n' "$BASE" \
		| ldapadd -x -c -H "$URL" -D "cn=admin,$BASE" -w secret >/dev/null 2>&1
	echo "slapd started at $URL (pid $(cat "$DIR/slapd.pid"))"
fi

# Loads every data file; entries already present are skipped (-c goes on past "already exists").
for f in "$HERE"/*.ldif; do
	[ -e "$f" ] || continue
	ldapadd -x -c -H "$URL" -D "cn=admin,$BASE" -w secret -f "$f" 2>&1 | grep -v -i 'already exists\|^adding new entry\|^$' >&2
done
running || { echo "slapd at $URL does not answer" >&2; exit 1; }
exit 0
