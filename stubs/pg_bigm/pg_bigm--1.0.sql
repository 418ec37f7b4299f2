-- Stands in for the pg_bigm extension script: nothing in it.
\echo Use "CREATE EXTENSION pg_bigm" to load this file. \quit
