-- SelviDor: the tables and columns that the service reads and writes, in their plainest form.
-- Ids are BIGINT written by the code (each terminal uses the block (gepid-1)*1e8 .. gepid*1e8).

CREATE TABLE settings (settingsid BIGINT PRIMARY KEY, gep_id BIGINT, var VARCHAR(100) NOT NULL, value TEXT, modo INT);
CREATE TABLE gep (gepid BIGINT PRIMARY KEY, emai VARCHAR(100), datum DATETIME, user_id BIGINT);
CREATE TABLE kiosk_kepek (kiosk1 LONGTEXT, kiosk2 LONGTEXT, kiosk1hash VARCHAR(100), kiosk2hash VARCHAR(100));
CREATE TABLE user (userid BIGINT PRIMARY KEY, nev VARCHAR(100));
CREATE TABLE helyszin (helyszinid BIGINT PRIMARY KEY, helyszinnev VARCHAR(100), logo LONGTEXT, fejlec TEXT, fejlec2 TEXT, szamlainfo TEXT, lablec TEXT,
  szamlarendez TEXT, rendelesblokk VARCHAR(20), osszevon INT, rendeles_osszegzes INT);
CREATE TABLE munkanap (munkanapid BIGINT PRIMARY KEY, tipus INT, status INT, nyitas_ido DATETIME);
CREATE TABLE munkanap_arfolyam (munkanap_id BIGINT, fizetoeszkoz_id BIGINT, arfolyam DOUBLE);
CREATE TABLE afa (afaid BIGINT PRIMARY KEY, afa_nev VARCHAR(50), afa_ertek INT NOT NULL, eafa_ertek INT);
CREATE TABLE kategoria (kategoriaid BIGINT PRIMARY KEY, kategoriaszulo BIGINT NOT NULL DEFAULT 0);
CREATE TABLE termek (termekid BIGINT PRIMARY KEY, nev VARCHAR(200), afa_id BIGINT NOT NULL, szulo BIGINT NOT NULL, termekszerviz INT, repohar INT,
  kapkedvez INT, drs INT, inaktiv INT, termekora CHAR(24) DEFAULT '111111111111111111111111');
CREATE TABLE kiszereles (kiszerelesid BIGINT PRIMARY KEY, kiszerelesnev VARCHAR(50));
CREATE TABLE termek_kiszereles (termekkiszerelesid BIGINT PRIMARY KEY, termek_id BIGINT, kiszereles_id BIGINT, kisz_valid INT,
  termekkiszkapcs BIGINT DEFAULT -1, pult_ar_16 DOUBLE);
CREATE TABLE szavak (tablaid BIGINT, tablanev VARCHAR(50), nyelvid INT, forditas VARCHAR(200));
CREATE TABLE idoszakos (id_kedv_id BIGINT, idoszaknev VARCHAR(100), nap VARCHAR(20), idoszak_kezdete INT, idoszak_vege INT,
  termek_id BIGINT, termekkiszereles_id BIGINT, kategoria_id BIGINT, fix_ar DOUBLE, osszeg DOUBLE, szazalekos DOUBLE);
CREATE TABLE vip_ugyfel (ugyfelid BIGINT PRIMARY KEY, szemely_id BIGINT, szemelyzet INT, jovairas DOUBLE);
CREATE TABLE vip_szemely (szemelyid BIGINT PRIMARY KEY, nev VARCHAR(100), cim VARCHAR(200), tel VARCHAR(50));
CREATE TABLE asztal (asztalid BIGINT PRIMARY KEY, nev VARCHAR(100), szek INT NOT NULL DEFAULT 4, avip_id BIGINT, nincsszerviz INT, vankds INT);
CREATE TABLE kedvezmeny (kedvezmenyid BIGINT PRIMARY KEY, kedvezmeny_nev VARCHAR(100));
CREATE TABLE hazhoz_ugyfel (ugyfelid BIGINT PRIMARY KEY, nev VARCHAR(100), leiras VARCHAR(200), invalid INT);
CREATE TABLE hazhoz_cimek (cimekid BIGINT PRIMARY KEY, ugyfel_id BIGINT, cinvalid INT, varos VARCHAR(100), utca VARCHAR(100), hazszam VARCHAR(20),
  emelet VARCHAR(20), ajto VARCHAR(20), kapucsengo VARCHAR(20), telefonszam VARCHAR(30), telefonszam2 VARCHAR(30), megjegyzesszamla TEXT);
CREATE TABLE hazhoz_futar (futarid BIGINT PRIMARY KEY, futarnev VARCHAR(100));
CREATE TABLE fizetoeszkoz (fizetoeszkozid BIGINT PRIMARY KEY, hosszunev VARCHAR(100), rovidnev VARCHAR(20), leadoba INT, adoparos1 VARCHAR(20));
CREATE TABLE asztal_rendeles (asztalrendelesid BIGINT PRIMARY KEY, asztal_rendeles_megjegyzes TEXT, hazhozfutar_id BIGINT, hazhoz_tipus INT,
  elonyugta_penznem BIGINT, elonyugta_nyomdb INT, kiosk_uuid VARCHAR(100), hazhozcim_id BIGINT, invoiced INT, szekszam INT, asztal_id BIGINT,
  kezdoido DATETIME, vegeido DATETIME, gep_id BIGINT, munkanap_id BIGINT, rendeles_user_id BIGINT, virt_nev VARCHAR(100), helyszin_id BIGINT,
  szervizdij DOUBLE, vip_id BIGINT, kedvezmeny_id BIGINT, status INT, hazhoznemvoltmeg INT, hazhoz_szamlacim TEXT, hazhoz_futardij DOUBLE,
  kiosk_adatok TEXT, kiosk_fizetve INT, kiosk_terminal VARCHAR(100), aktiv_kor INT, rendeles_szam VARCHAR(20), zaras_osszeg DOUBLE,
  reszfizetes INT, modo INT);
CREATE TABLE rendeles (rendelesid BIGINT PRIMARY KEY, asztal_rendeles_id BIGINT, rend_user_id BIGINT, user_id BIGINT, termek_nev VARCHAR(200),
  termek_id BIGINT, termek_db DOUBLE, termek_db_modos DOUBLE, termek_ar DOUBLE, szek_id INT, rendelesido DATETIME, ter_ki_id BIGINT, gep_id BIGINT,
  idoszakos_ar DOUBLE, rpult_id BIGINT, kor_szam INT, modositok TEXT, modosito_osszeg DOUBLE, tar_start DATETIME, tar_ido INT, r_tarifa DOUBLE,
  rafaertek DOUBLE, extra_modos TEXT, elvitel INT, menu_id BIGINT, rtermekszerviz INT, rrepohar INT, rkapcsid BIGINT, rdrs INT,
  modo INT, nyomt INT, fizetve INT, fizetett_ar DOUBLE, kds_kiadva INT, storno_id BIGINT);
CREATE TABLE rendeles_modositok (rendelesmodositokid BIGINT PRIMARY KEY, rendeles_id BIGINT, modosito_id BIGINT, modcsoportmod_id BIGINT,
  mod_ar DOUBLE, mod_darab INT, asztal_rendeles_id BIGINT, invalid INT, modo INT);
CREATE TABLE modosito (modositoid BIGINT PRIMARY KEY, modosito_nev VARCHAR(100));
CREATE TABLE fruitlog (fruitlogid BIGINT PRIMARY KEY, user_id BIGINT, helyszin_id BIGINT, gep_id BIGINT, munkanap_id BIGINT, asztal_id BIGINT,
  hivatkozas_id BIGINT, datum DATETIME, tipus VARCHAR(50), field1 VARCHAR(255), field2 VARCHAR(255), field3 VARCHAR(255), asztal_rendeles_id BIGINT);
CREATE TABLE printer (printerid BIGINT PRIMARY KEY, printernev VARCHAR(100), tipus INT, ip VARCHAR(100), karakterszam INT NOT NULL DEFAULT 42,
  eleje_sor_szam INT, vege_sor_szam INT, margo INT);
CREATE TABLE printer_gep_szamla (gep_id BIGINT, printer_id BIGINT);
CREATE TABLE printer_sablon (printersablonid BIGINT PRIMARY KEY, termek_id TEXT, printer_id BIGINT);
CREATE TABLE rendeles_szamlak (szamlakid BIGINT PRIMARY KEY, sz_asztal_rendeles_id BIGINT, nyomtatkep TEXT, afabontas TEXT, helyszin_id BIGINT,
  gep_id BIGINT, user_id BIGINT, munkanap_id BIGINT, datum DATETIME, szamla_vegosszeg DOUBLE, fp_tranzakcioszam VARCHAR(100),
  hp_tranzakcioszam VARCHAR(100), prior_tranzakcioszam VARCHAR(100), vegossz TEXT, fizetoeszkozok TEXT, roomguest VARCHAR(100),
  roomnumber VARCHAR(100), szamla_kerekites DOUBLE);
CREATE TABLE rendeles_szamlak_afa (szamlakafaid BIGINT PRIMARY KEY, szamla_afaszamlakid BIGINT, szamla_afaasztalrendelesid BIGINT, szamla_afaid BIGINT,
  szamla_afa_tipus INT, szamla_afa_osszeg DOUBLE, szamla_afa_ertek DOUBLE);
CREATE TABLE asztal_rendeles_szamlak (asztrend_szamlak BIGINT PRIMARY KEY, x_asztal_rendeles_id BIGINT, x_rendeles_szamlak_id BIGINT);
CREATE TABLE rendeles_kifizetes (rendkifid BIGINT PRIMARY KEY, rendkifiz_osszeg DOUBLE, penznem BIGINT, asztal_rendeles_id BIGINT, gep_id BIGINT,
  rendeles_kifizetes_datum DATETIME, user_id BIGINT, szamlak_id BIGINT);
CREATE TABLE borravalo (borravaloid BIGINT PRIMARY KEY, borravalo_osszeg DOUBLE, penznem BIGINT, asztal_rendeles_id BIGINT, gep_id BIGINT,
  user_id BIGINT, szamlak_id BIGINT);
CREATE TABLE vip_tranzakcio (tranzakcioid BIGINT PRIMARY KEY);
CREATE TABLE asztal_rendeles_kupon (asztalrendeleskuponid BIGINT PRIMARY KEY);
CREATE TABLE rendeles_blokk (rendelesblokkid BIGINT PRIMARY KEY);
CREATE TABLE storno (stornoid BIGINT PRIMARY KEY);
CREATE TABLE asztal_rendeles_nevek (asztrendnevid BIGINT PRIMARY KEY);
CREATE TABLE tulajdonsag_vendeg (tulajdonsagvendegid BIGINT PRIMARY KEY);
CREATE TABLE errorlog (errorlog BIGINT PRIMARY KEY);
CREATE TABLE hazhoz_futartranzakcio (futartranzakcioid BIGINT PRIMARY KEY);
CREATE TABLE hazhoz_netpincer (hazhoznetpincerid BIGINT PRIMARY KEY);
CREATE TABLE hazhoz_honlap (hazhozhonlapid BIGINT PRIMARY KEY);
CREATE TABLE hazhoz_wolt (hazhozwoltid BIGINT PRIMARY KEY);

-- Terminal 1 is the server itself; /register hands out the numbers above it.
INSERT INTO gep (gepid) VALUES (1);
