#!/bin/bash
# Creates the database named by DBname (default selvidor), the user etterem with the password that
# the service's connection string holds, loads sql/schema.sql and sets the registry values that the
# service reads (Mono keeps HKLM under /etc/mono/registry): DBname, and the FruitSync key with the
# vendor's Apikey ($APIKEY, empty when not given) that update reads. Run as root with MariaDB started.
set -e
cd "$(dirname "$0")"
DB=${1:-selvidor}
mysql -uroot <<SQL
DROP DATABASE IF EXISTS \`$DB\`;
CREATE DATABASE \`$DB\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'etterem'@'localhost' IDENTIFIED BY 'DB_PASSWORD';
CREATE USER IF NOT EXISTS 'etterem'@'%' IDENTIFIED BY 'DB_PASSWORD';
GRANT ALL ON \`$DB\`.* TO 'etterem'@'localhost';
GRANT ALL ON \`$DB\`.* TO 'etterem'@'%';
SQL
mysql -uroot "$DB" < schema.sql
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\CydaRel\SelviDor\").SetValue(\"DBname\", \"$DB\");
  Microsoft.Win32.RegistryKey f = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\FruitSync\");
  if (f.GetValue(\"Apikey\") == null) f.SetValue(\"Apikey\", \"${APIKEY:-}\");"
