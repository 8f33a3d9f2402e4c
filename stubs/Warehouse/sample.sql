-- Sample data of the stand-in for the Snowflake service: a login user with a password, and
-- database SALES with schema PUBLIC, table ORDERS and view PAID_ORDERS, owned by that user.
CREATE ROLE "ANALYST" LOGIN PASSWORD 'sample-password';
CREATE DATABASE "SALES" OWNER "ANALYST";
\connect "SALES"
SET ROLE "ANALYST";
CREATE SCHEMA "PUBLIC";
CREATE TABLE "PUBLIC"."ORDERS" (
	"ID" integer,
	"AMOUNT" numeric(10, 2),
	"CUSTOMER" text,
	"PAID" boolean,
	"ORDER_DATE" date,
	"ORDER_TIME" time,
	"CREATED_AT" timestamp
);
INSERT INTO "PUBLIC"."ORDERS" VALUES
	(1, 120.50, 'Acme', true, '2024-01-15', '09:30:00', '2024-01-15 09:30:00'),
	(2, 80.25, 'Globex', false, '2024-02-20', '14:05:30', '2024-02-20 14:05:30.25'),
	(3, 42.00, 'Acme', true, '2024-08-03', '18:45:00', '2024-08-03 18:45:00'),
	(4, NULL, NULL, NULL, '2024-11-30', NULL, NULL),
	(5, 15.75, 'Initech', true, '2025-03-01', '08:00:00', '2025-03-01 08:00:00');
CREATE VIEW "PUBLIC"."PAID_ORDERS" AS SELECT "ID", "AMOUNT", "CUSTOMER" FROM "PUBLIC"."ORDERS" WHERE "PAID";

-- Snowflake functions that the plug-in's date buckets call and PostgreSQL lacks.
CREATE FUNCTION public.date_from_parts(year double precision, month double precision, day double precision) RETURNS date
	LANGUAGE sql IMMUTABLE AS 'SELECT make_date(year::integer, month::integer, day::integer)';
CREATE FUNCTION public.timestamp_ntz_from_parts(day date, time_of_day time) RETURNS timestamp
	LANGUAGE sql IMMUTABLE AS 'SELECT day + time_of_day';
