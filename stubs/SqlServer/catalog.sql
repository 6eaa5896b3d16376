-- Stands in for SQL Server's INFORMATION_SCHEMA views, sp_sproc_columns and SCOPE_IDENTITY():
-- schema mssql, answered from PostgreSQL's own catalog for the database's own schemas. The
-- stand-in turns INFORMATION_SCHEMA into mssql. Loaded by start.sh after the database script.
CREATE SCHEMA mssql;

CREATE FUNCTION mssql.is_user_schema(s name) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$
  SELECT s NOT IN ('information_schema', 'mssql') AND s NOT LIKE 'pg\_%' $$;

-- SQL Server type name of a PostgreSQL type; the domains tinyint, money and rowversion name theirs.
CREATE FUNCTION mssql.type_name(t oid) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN ty.typtype = 'd' AND ty.typname IN ('tinyint', 'money') THEN ty.typname::text
    WHEN ty.typtype = 'd' AND ty.typname = 'rowversion' THEN 'timestamp'
    ELSE CASE format_type(coalesce(nullif(ty.typbasetype, 0), ty.oid), NULL)
      WHEN 'integer' THEN 'int' WHEN 'bigint' THEN 'bigint' WHEN 'smallint' THEN 'smallint'
      WHEN 'boolean' THEN 'bit' WHEN 'numeric' THEN 'decimal' WHEN 'double precision' THEN 'float'
      WHEN 'real' THEN 'real' WHEN 'character varying' THEN 'nvarchar' WHEN 'text' THEN 'nvarchar'
      WHEN 'character' THEN 'nchar' WHEN 'timestamp without time zone' THEN 'datetime'
      WHEN 'uuid' THEN 'uniqueidentifier' WHEN 'bytea' THEN 'varbinary' WHEN 'date' THEN 'date'
      ELSE format_type(ty.oid, NULL) END END
  FROM pg_type ty WHERE ty.oid = t $$;

-- CHARACTER_MAXIMUM_LENGTH: the length of character types, -1 for (max) and varbinary.
CREATE FUNCTION mssql.max_length(t oid, typmod int) RETURNS int LANGUAGE sql STABLE AS $$
  SELECT CASE WHEN mssql.type_name(t) IN ('nvarchar', 'nchar') THEN CASE WHEN typmod > 4 THEN typmod - 4 ELSE -1 END
    WHEN mssql.type_name(t) = 'varbinary' THEN -1 END $$;

CREATE VIEW mssql.tables AS
  SELECT current_database()::text AS table_catalog, n.nspname::text AS table_schema, c.relname::text AS table_name,
    CASE c.relkind WHEN 'v' THEN 'VIEW' ELSE 'BASE TABLE' END AS table_type
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind IN ('r', 'v', 'p') AND mssql.is_user_schema(n.nspname);

CREATE VIEW mssql.columns AS
  SELECT current_database()::text AS table_catalog, n.nspname::text AS table_schema, c.relname::text AS table_name,
    a.attname::text AS column_name, a.attnum::int AS ordinal_position, pg_get_expr(d.adbin, d.adrelid) AS column_default,
    CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END AS is_nullable, mssql.type_name(a.atttypid) AS data_type,
    mssql.max_length(a.atttypid, a.atttypmod) AS character_maximum_length
  FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace
    LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
  WHERE c.relkind IN ('r', 'v', 'p') AND a.attnum > 0 AND NOT a.attisdropped AND mssql.is_user_schema(n.nspname);

CREATE VIEW mssql.table_constraints AS
  SELECT current_database()::text AS constraint_catalog, n.nspname::text AS constraint_schema, k.conname::text AS constraint_name,
    current_database()::text AS table_catalog, n.nspname::text AS table_schema, c.relname::text AS table_name,
    CASE k.contype WHEN 'p' THEN 'PRIMARY KEY' WHEN 'u' THEN 'UNIQUE' WHEN 'f' THEN 'FOREIGN KEY' ELSE 'CHECK' END AS constraint_type,
    'NO'::text AS is_deferrable, 'NO'::text AS initially_deferred
  FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE k.contype IN ('p', 'u', 'f', 'c') AND mssql.is_user_schema(n.nspname);

CREATE VIEW mssql.key_column_usage AS
  SELECT current_database()::text AS constraint_catalog, n.nspname::text AS constraint_schema, k.conname::text AS constraint_name,
    current_database()::text AS table_catalog, n.nspname::text AS table_schema, c.relname::text AS table_name,
    a.attname::text AS column_name, u.ord::int AS ordinal_position
  FROM pg_constraint k JOIN pg_class c ON c.oid = k.conrelid JOIN pg_namespace n ON n.oid = c.relnamespace
    CROSS JOIN LATERAL unnest(k.conkey) WITH ORDINALITY AS u(attnum, ord)
    JOIN pg_attribute a ON a.attrelid = k.conrelid AND a.attnum = u.attnum
  WHERE k.contype IN ('p', 'u', 'f') AND mssql.is_user_schema(n.nspname);

CREATE VIEW mssql.referential_constraints AS
  SELECT current_database()::text AS constraint_catalog, n.nspname::text AS constraint_schema, k.conname::text AS constraint_name,
    current_database()::text AS unique_constraint_catalog, pn.nspname::text AS unique_constraint_schema,
    pk.conname::text AS unique_constraint_name, 'SIMPLE'::text AS match_option,
    'NO ACTION'::text AS update_rule, 'NO ACTION'::text AS delete_rule
  FROM pg_constraint k JOIN pg_namespace n ON n.oid = k.connamespace
    JOIN pg_constraint pk ON pk.conrelid = k.confrelid AND pk.conindid = k.conindid AND pk.contype IN ('p', 'u')
    JOIN pg_namespace pn ON pn.oid = pk.connamespace
  WHERE k.contype = 'f' AND mssql.is_user_schema(n.nspname);

CREATE VIEW mssql.routines AS
  SELECT p.proname::text AS specific_name, current_database()::text AS routine_catalog, n.nspname::text AS routine_schema,
    p.proname::text AS routine_name, 'PROCEDURE'::text AS routine_type, 'SQL'::text AS routine_body,
    pg_get_functiondef(p.oid) AS routine_definition
  FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
  WHERE p.prokind = 'f' AND p.prorettype <> 'trigger'::regtype AND mssql.is_user_schema(n.nspname);

CREATE VIEW mssql.views AS
  SELECT current_database()::text AS table_catalog, n.nspname::text AS table_schema, c.relname::text AS table_name,
    'CREATE VIEW ' || quote_ident(n.nspname) || '.' || quote_ident(c.relname) || ' AS' || pg_get_viewdef(c.oid) AS view_definition,
    'NONE'::text AS check_option, 'NO'::text AS is_updatable
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind = 'v' AND mssql.is_user_schema(n.nspname);

-- sp_sproc_columns @procedure_name: the return value (COLUMN_TYPE 5), then the parameters
-- (1 in, 2 in-out, 4 out).
CREATE FUNCTION mssql.sp_sproc_columns(procedure_name text)
  RETURNS TABLE("PROCEDURE_QUALIFIER" text, "PROCEDURE_OWNER" text, "PROCEDURE_NAME" text, "COLUMN_NAME" text,
    "COLUMN_TYPE" smallint, "TYPE_NAME" text, "LENGTH" int, "IS_NULLABLE" text, "COLUMN_DEF" text, "ORDINAL_POSITION" int)
  LANGUAGE sql STABLE AS $$
  SELECT current_database()::text, n.nspname::text, p.proname || ';1', '@RETURN_VALUE', 5::smallint, 'int', 4, 'NO', NULL, 0
    FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
    WHERE lower(p.proname) = lower(procedure_name) AND mssql.is_user_schema(n.nspname)
  UNION ALL
  SELECT current_database()::text, n.nspname::text, p.proname || ';1', '@' || a.name,
    (CASE a.mode WHEN 'b' THEN 2 WHEN 'o' THEN 4 ELSE 1 END)::smallint, mssql.type_name(a.type),
    CASE mssql.type_name(a.type) WHEN 'int' THEN 4 WHEN 'bigint' THEN 8 WHEN 'smallint' THEN 2 WHEN 'tinyint' THEN 1
      WHEN 'bit' THEN 1 WHEN 'float' THEN 8 WHEN 'datetime' THEN 16 WHEN 'uniqueidentifier' THEN 16 WHEN 'money' THEN 8
      WHEN 'decimal' THEN 17 ELSE 8000 END, 'YES', NULL, a.ord::int
    FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
      CROSS JOIN LATERAL unnest(coalesce(p.proallargtypes, p.proargtypes::oid[]),
        coalesce(p.proargmodes, array_fill('i'::"char", ARRAY[p.pronargs::int])), p.proargnames) WITH ORDINALITY AS a(type, mode, name, ord)
    WHERE lower(p.proname) = lower(procedure_name) AND mssql.is_user_schema(n.nspname) AND a.mode IN ('i', 'b', 'o')
  ORDER BY 10 $$;

-- SCOPE_IDENTITY(): the identity last given in this session to the table last inserted into.
CREATE FUNCTION mssql.scope_identity(t regclass) RETURNS bigint LANGUAGE sql AS $$
  SELECT currval(pg_get_serial_sequence(t::text, (SELECT attname FROM pg_attribute WHERE attrelid = t AND attidentity <> '' LIMIT 1))) $$;
