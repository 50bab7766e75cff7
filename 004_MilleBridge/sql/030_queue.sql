-- 030_queue.sql: what the queue/user/INAIL/MilleNet code reads and 001_schema.sql lacks.
-- app_queue_c, response_history, sync_queue, app_millebook_patients and mw_messages are created
-- by the code itself (QueueConsumerDao.CheckDb, MwMessagesManager.CreateIfNotExists).

-- systable: the tables of the database by name; CheckDb, CreateIfNotExists and InailDataManager
-- look a table up here before creating or reading it.
CREATE OR REPLACE VIEW systable AS
  SELECT table_name::text AS table_name FROM information_schema.tables WHERE table_schema = 'public';

-- users_accessi_pubblici: the public access groups (AFT) of each user (GetMyNetwork).
CREATE TABLE IF NOT EXISTS users_accessi_pubblici (
  userid text,
  accesso_pubblico text,
  PRIMARY KEY (userid, accesso_pubblico)
);

-- INAIL reference data read by InailDataManager (the SQLite INAIL.db3 has the same tables
-- without the inail_ prefix).
CREATE TABLE IF NOT EXISTS inail_nazionicittadinanze (
  sigla text,
  denominazione text,
  cittadinanza text,
  codicebelfiore text
);
CREATE TABLE IF NOT EXISTS inail_istatasl (
  istat text,
  asl text
);

-- millenet_utenti: the central MilleNet register, for each user the back end holding its data
-- (Utility.MilleNet, MilleBridgeUtility.GetBackEndParameters*).
CREATE TABLE IF NOT EXISTS millenet_utenti (
  userid text,
  codice_fiscale text,
  backend_ip_address text,
  backend_db_name text,
  backend_port_number integer,
  backend_user_name text,
  backend_user_password text,
  regione text
);
