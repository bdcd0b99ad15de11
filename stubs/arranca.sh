#!/usr/bin/env bash
# Start script of the stand-ins: builds stubs/rutas/librutas.so (see rutas.c), starts PostgreSQL and the SQL Server stand-in (stubs/ServidorTds) on
# 127.0.0.1 at GARVOLIN_PUERTO (14330), writes the ODBC DSN BDSAV5-1 into Mono's registry pointing at it,
# and loads db/GARDELIX.sql and the sample data (stubs/muestra) into a new database GARDELIX, with the
# folders and the CSD of the sample series under GARVOLIN_DATOS (/tmp/garvolin).
set -euo pipefail
raiz=$(cd "$(dirname "$0")/.." && pwd)
puerto=${GARVOLIN_PUERTO:-14330}
datos=${GARVOLIN_DATOS:-/tmp/garvolin}
usuario=$(id -un)
version=$(ls /usr/lib/postgresql | sort -n | tail -1)

[ -d "/etc/postgresql/$version/main" ] || pg_createcluster "$version" main
pg_ctlcluster "$version" main status >/dev/null 2>&1 || pg_ctlcluster "$version" main start
runuser -u postgres -- psql -qtAc "SELECT 1 FROM pg_roles WHERE rolname = '$usuario'" | grep -q 1 ||
    runuser -u postgres -- psql -qc "CREATE ROLE \"$usuario\" SUPERUSER LOGIN"
postgres="Host=/var/run/postgresql;Username=$usuario"

gcc -shared -fPIC -O2 -o "$raiz/stubs/rutas/librutas.so" "$raiz/stubs/rutas/rutas.c" -ldl
dotnet build "$raiz/stubs/ServidorTds" -c Release -o "$raiz/stubs/ServidorTds/bin/servidor" -v q -nologo >/dev/null
servidor="$raiz/stubs/ServidorTds/bin/servidor/ServidorTds.dll"

if [ -f "$datos/servidortds.pid" ]; then
    kill "$(cat "$datos/servidortds.pid")" 2>/dev/null || true
fi
rm -rf "$datos"
mkdir -p "$datos/archivos" "$datos/cobros" "$datos/csd" "$datos/api"
cp "$raiz/stubs/muestra/csd.cer" "$raiz/stubs/muestra/csd.key" "$datos/csd/"
sed "s#\$(DATOS)#$datos#g" "$raiz/stubs/muestra/datos.sql" > "$datos/datos.sql"

psql -h /var/run/postgresql -d postgres -qc "DROP DATABASE IF EXISTS gardelix WITH (FORCE)" -c "CREATE DATABASE gardelix"
dotnet "$servidor" --cargar "$postgres;Database=gardelix" "$raiz/db/GARDELIX.sql" "$datos/datos.sql"
for numfac in $(psql -h /var/run/postgresql -d gardelix -qtAc "SELECT numfac FROM gardelixfaccfd"); do
    nombre=$(psql -h /var/run/postgresql -d gardelix -qtAc "SELECT replace(nombrecfd, '.pdf', '.xml') FROM gardelixfaccfd WHERE numfac = '$numfac'")
    psql -h /var/run/postgresql -d gardelix -qtAc "SELECT cfdxml FROM gardelixfaccfd WHERE numfac = '$numfac'" > "$datos/archivos/$nombre"
done

nohup dotnet "$servidor" "$puerto" "$postgres" > "$datos/servidortds.log" 2>&1 &
echo $! > "$datos/servidortds.pid"
for _ in $(seq 1 50); do
    (echo > "/dev/tcp/127.0.0.1/$puerto") 2>/dev/null && break
    sleep 0.2
done

dsn=/etc/mono/registry/LocalMachine/software/odbc/odbc.ini/bdsav5-1
mkdir -p "$dsn"
echo "<values><value name=\"Server\" type=\"string\">127.0.0.1,$puerto</value></values>" > "$dsn/values.xml"
echo "Stand-ins listos: SQL Server en 127.0.0.1,$puerto (base GARDELIX), datos en $datos"
