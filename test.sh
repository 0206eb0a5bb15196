#!/usr/bin/env bash
# Builds the solution and runs all tests. Installs what is missing (Debian packages), starts
# MariaDB and PostgreSQL on loopback and creates the test login that the tests read from
# PELREZO_DB_USER and PELREZO_DB_PASSWORD.
set -euo pipefail
cd "$(dirname "$0")"

export PELREZO_DB_HOST="${PELREZO_DB_HOST:-127.0.0.1}"
export PELREZO_DB_USER="${PELREZO_DB_USER:-pelrezo}"
export PELREZO_DB_PASSWORD="${PELREZO_DB_PASSWORD:-pelrezo-test}"

missing=()
command -v mariadbd >/dev/null || missing+=(mariadb-server)
command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
[ -f /usr/share/fonts/truetype/font-awesome/fontawesome-webfont.ttf ] || missing+=(fonts-font-awesome)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

service mariadb start
[ -n "$(pg_lsclusters -h)" ] || pg_createcluster "$(ls /usr/lib/postgresql | sort -V | tail -n 1)" main
service postgresql start

for host in localhost 127.0.0.1; do
    mysql -u root -e "CREATE USER IF NOT EXISTS '$PELREZO_DB_USER'@'$host' IDENTIFIED BY '$PELREZO_DB_PASSWORD';
        GRANT ALL PRIVILEGES ON *.* TO '$PELREZO_DB_USER'@'$host' WITH GRANT OPTION;"
done
su postgres -c "cd /tmp && psql -q -v ON_ERROR_STOP=1" <<SQL
DO \$\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$PELREZO_DB_USER') THEN
        CREATE ROLE "$PELREZO_DB_USER" LOGIN SUPERUSER;
    END IF;
END \$\$;
ALTER ROLE "$PELREZO_DB_USER" PASSWORD '$PELREZO_DB_PASSWORD';
SQL

dotnet test PelreZo.sln
