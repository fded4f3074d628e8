-- Stand-in server setup, run by psql in one database with -v servertype=TYPE:
--   psql -d DB -v servertype=DB2/LINUXX8664 -f setup.sql
-- It records the server type that the stand-in providers report for the database, creates the
-- system catalog tables that testconn reads on each server family as views over PostgreSQL's own
-- catalog, and the NULLID collection that testconn -bind fills with packages.
SELECT format('ALTER DATABASE %I SET standin.server_type = %L', current_database(), :'servertype') \gexec

CREATE SCHEMA IF NOT EXISTS sysibm;
CREATE OR REPLACE VIEW sysibm.systables AS
  SELECT table_name AS name, table_schema AS creator, table_type AS type FROM information_schema.tables;

CREATE SCHEMA IF NOT EXISTS qsys2;
CREATE OR REPLACE VIEW qsys2.systables AS
  SELECT table_name, table_schema, table_type FROM information_schema.tables;

CREATE SCHEMA IF NOT EXISTS system;
CREATE OR REPLACE VIEW system.syscatalog AS
  SELECT table_name AS tname, table_schema AS creator, table_type AS tabletype FROM information_schema.tables;

CREATE OR REPLACE VIEW public.systables AS
  SELECT table_name AS tabname, table_schema AS owner, table_type AS tabtype FROM information_schema.tables;

CREATE OR REPLACE VIEW public.uv_tables AS
  SELECT table_name, table_schema, table_type FROM information_schema.tables;

CREATE SCHEMA IF NOT EXISTS nullid;
CREATE TABLE IF NOT EXISTS nullid.packages (
  pkgname varchar(128) PRIMARY KEY,
  bndfile varchar(256) NOT NULL,
  bound   timestamptz NOT NULL DEFAULT now()
);
