-- Tabella che la maschera MilleMessage legge (gli accessi recenti degli utenti, per la pagina
-- "Utenti associati" della procedura guidata nuovo utente): non è tra le classi DBModel.
CREATE TABLE IF NOT EXISTS log_accessi (
  userid text,
  data_upd timestamp
);
