-- Stands in for the pgroonga extension script: schema, index access method (btree
-- underneath), a text operator class and the functions the installer calls.
\echo Use "CREATE EXTENSION pgroonga" to load this file. \quit

-- defines the pgroonga.* settings in this session too
LOAD 'MODULE_PATHNAME';

CREATE SCHEMA pgroonga;

CREATE FUNCTION pgroonga.handler(internal) RETURNS index_am_handler
    AS 'MODULE_PATHNAME', 'pgroonga_handler' LANGUAGE C;

CREATE ACCESS METHOD pgroonga TYPE INDEX HANDLER pgroonga.handler;

-- also serves varchar columns (binary coercible to text), as with btree
CREATE OPERATOR CLASS pgroonga.text_ops DEFAULT FOR TYPE text USING pgroonga AS
    OPERATOR 1 pg_catalog.< ,
    OPERATOR 2 pg_catalog.<= ,
    OPERATOR 3 pg_catalog.= ,
    OPERATOR 4 pg_catalog.>= ,
    OPERATOR 5 pg_catalog.> ,
    FUNCTION 1 pg_catalog.bttextcmp(text, text),
    FUNCTION 2 pg_catalog.bttextsortsupport(internal),
    FUNCTION 4 pg_catalog.btvarstrequalimage(oid);

CREATE FUNCTION pgroonga.table_name(indexName pg_catalog.regclass) RETURNS pg_catalog.text
    LANGUAGE sql STABLE STRICT AS $$
    SELECT 'Sources' OPERATOR(pg_catalog.||) c.relfilenode::pg_catalog.text
      FROM pg_catalog.pg_class c JOIN pg_catalog.pg_am a ON a.oid OPERATOR(pg_catalog.=) c.relam
     WHERE c.oid OPERATOR(pg_catalog.=) $1::pg_catalog.oid AND a.amname OPERATOR(pg_catalog.=) 'pgroonga'
$$;

-- Groonga-style command line: only io_flush [--target_name NAME] [--recursive yes|no]
CREATE FUNCTION pgroonga.command(groongaCommand pg_catalog.text) RETURNS pg_catalog.text
    LANGUAGE plpgsql VOLATILE STRICT SET search_path = pg_catalog AS $$
DECLARE
    started double precision := extract(epoch FROM clock_timestamp());
    words text[] := regexp_split_to_array(btrim(groongaCommand), '\s+');
    i int := 2;
    target text;
    n text;
BEGIN
    IF words[1] IS DISTINCT FROM 'io_flush' THEN
        RAISE EXCEPTION 'pgroonga: [command] unknown command: <%>', words[1];
    END IF;
    WHILE i <= array_length(words, 1) LOOP
        IF words[i + 1] IS NULL THEN
            RAISE EXCEPTION 'pgroonga: [io_flush] value missing: <%>', words[i];
        END IF;
        CASE words[i]
            WHEN '--target_name' THEN
                target := words[i + 1];
            WHEN '--recursive' THEN
                IF words[i + 1] NOT IN ('yes', 'no') THEN
                    RAISE EXCEPTION 'pgroonga: [io_flush] invalid recursive: <%>', words[i + 1];
                END IF;
            ELSE
                RAISE EXCEPTION 'pgroonga: [io_flush] unknown argument: <%>', words[i];
        END CASE;
        i := i + 2;
    END LOOP;
    IF target IS NOT NULL THEN
        n := coalesce(substring(target FROM '^Sources([0-9]+)$'),
                      substring(target FROM '^Lexicon([0-9]+)_0$'));
        IF n IS NULL OR NOT EXISTS (
            SELECT FROM pg_class c JOIN pg_am a ON a.oid = c.relam
             WHERE a.amname = 'pgroonga' AND c.relfilenode::text = n) THEN
            RAISE EXCEPTION 'pgroonga: [io_flush] object not found: <%>', target;
        END IF;
    END IF;
    RETURN format('[[0,%s,%s],true]', started, extract(epoch FROM clock_timestamp()) - started);
END
$$;
