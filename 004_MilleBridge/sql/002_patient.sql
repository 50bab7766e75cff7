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
