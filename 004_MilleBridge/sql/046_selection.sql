-- accessi_pubblici: the public access groups (AFT) themselves; tipo_rete '2' is a network whose patients need the
-- AFT consent (autorizzazioni tipo 'consenso_aft'): without it the network search (FindNetworkPatientsForAFT_New)
-- gives privacy -1. Without this table that search fails and the code falls back to FindNetworkPatients.
CREATE TABLE IF NOT EXISTS accessi_pubblici (
  accesso_pubblico text PRIMARY KEY,
  tipo_rete text
);

-- ifnull(a, b): the archive's coalesce of two values, called by AdoQueueDao's Discard(days),
-- DiscardDematPrescriptions and DiscardNoDematPrescriptions.
CREATE OR REPLACE FUNCTION ifnull(anyelement, anyelement) RETURNS anyelement
  LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
