-- Funzioni e viste che le query degli adapter di paziente e cartella (004) chiamano, oltre a 001_schema.sql.

-- patindex(modello, testo): posizione (da 1) della prima occorrenza del modello LIKE nel testo, 0 se non c'è (null se il testo è null),
-- come la usa VaccinoAdapter: patindex('%/%', substr(valore, 51, 10)).
CREATE OR REPLACE FUNCTION patindex(text, text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN $2 IS NULL THEN NULL WHEN left($1, 1) <> '%' THEN CASE WHEN $2 LIKE $1 THEN 1 ELSE 0 END
                ELSE coalesce((SELECT i FROM generate_series(1, length($2)) i WHERE substr($2, i) LIKE substr($1, 2) ORDER BY i LIMIT 1), 0) END
$$;

-- string(a, b, ...): concatena gli argomenti, null come stringa vuota, come la usa FarmacoAdapter:
-- string(coalesce(classe, ''), '', '') e left(string(coalesce(forma, ''), '00', ''), 2) (forma di due caratteri).
CREATE OR REPLACE FUNCTION string(VARIADIC text[]) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT array_to_string($1, '') $$;

-- data_open è la data (giorno) della voce e ora la sua ora "HH:mm": gli adapter scrivono data_open e ora dallo stesso istante
-- e in lettura sommano ora a data_open (AbstractAccertamentoAdapter, VisitaAdapter, ...), e cercano per data_open = mezzanotte
-- del giorno (MisureAdapter): nelle tabelle che hanno ora, data_open è di tipo date.
ALTER TABLE cart_accert ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_certif ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_consig ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_descriz ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_gero_camp ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_immagini ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_immagini_con_fascicolo ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_incent ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_intoll ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_mlocal ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_paz_ese ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_pazpbl ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_press ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_problemi ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_profilo ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_registri ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_riabil ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_scadenze ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_terap ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_vaccini ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_virtual ALTER COLUMN data_open TYPE date;
ALTER TABLE cart_visite ALTER COLUMN data_open TYPE date;
ALTER TABLE nos_002 ALTER COLUMN data_open TYPE date;
ALTER TABLE nos_0022 ALTER COLUMN data_open TYPE date;
ALTER TABLE pazienti ALTER COLUMN data_open TYPE date;
ALTER TABLE pazienti_nos021 ALTER COLUMN data_open TYPE date;
