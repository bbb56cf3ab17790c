-- The table of exception reports and the stored routines that DefaultExceptionPersister,
-- LegacyExceptionPersister and ExceptionReportInfoCollection call. Load it with psql; DataType
-- chooses how the report's Data is kept:
--   text  for DefaultExceptionPersister (the default database):
--         psql -d jalreza -v DataType=text -f ExceptionReporting.sql
--   bytea for LegacyExceptionPersister (the legacy database keeps UTF-8 bytes):
--         psql -d jalreza_legacy -v DataType=bytea -f ExceptionReporting.sql
-- A list is one string: ApplicationCodeList separates application codes by commas, MessageList
-- separates messages by line feeds (a message may hold commas).
\if :{?DataType}
\else
\set DataType text
\endif

CREATE TABLE IF NOT EXISTS ExceptionReport (
    IDExceptionReport serial PRIMARY KEY,
    CreateTime timestamp NOT NULL,
    UserName text,
    Message text,
    Data :DataType NOT NULL,
    -- Filled only under application isolation.
    ApplicationCode text
);

CREATE OR REPLACE FUNCTION pExceptionReport_I(CreateTime timestamp, UserName text, Message text, Data :DataType, ApplicationCode text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    INSERT INTO ExceptionReport (CreateTime, UserName, Message, Data, ApplicationCode)
    VALUES (pExceptionReport_I.CreateTime, pExceptionReport_I.UserName, pExceptionReport_I.Message, pExceptionReport_I.Data, pExceptionReport_I.ApplicationCode);
$$;

CREATE OR REPLACE FUNCTION pExceptionReport_D(IDExceptionReport int)
RETURNS void LANGUAGE sql AS $$
    DELETE FROM ExceptionReport r WHERE r.IDExceptionReport = pExceptionReport_D.IDExceptionReport;
$$;

CREATE OR REPLACE FUNCTION pExceptionReportBatch_D(IDExceptionReportList int[])
RETURNS void LANGUAGE sql AS $$
    DELETE FROM ExceptionReport r WHERE r.IDExceptionReport = ANY (pExceptionReportBatch_D.IDExceptionReportList);
$$;

-- Deletes the reports created up to DateTo (inclusive) of the listed applications, of all
-- applications when the list is empty.
CREATE OR REPLACE FUNCTION pExceptionReport_Clear(DateTo timestamp, ApplicationCodeList text DEFAULT NULL)
RETURNS void LANGUAGE sql AS $$
    DELETE FROM ExceptionReport r
    WHERE r.CreateTime <= pExceptionReport_Clear.DateTo
      AND (coalesce(pExceptionReport_Clear.ApplicationCodeList, '') = ''
           OR r.ApplicationCode IN (SELECT trim(c) FROM unnest(string_to_array(pExceptionReport_Clear.ApplicationCodeList, ',')) c));
$$;

CREATE OR REPLACE FUNCTION pExceptionReport_Data_S(IDExceptionReport int)
RETURNS TABLE (Data :DataType) LANGUAGE sql AS $$
    SELECT r.Data FROM ExceptionReport r WHERE r.IDExceptionReport = pExceptionReport_Data_S.IDExceptionReport;
$$;

-- With no parameters, every report. ApplicationCodeList keeps the reports of the listed
-- applications; MessageList keeps the reports whose message is (MessageExists true) or is not
-- (false) in the list.
CREATE OR REPLACE FUNCTION pExceptionReportInfo_S(ApplicationCodeList text DEFAULT NULL, MessageList text DEFAULT NULL, MessageExists boolean DEFAULT true)
RETURNS TABLE (IDExceptionReport int, CreateTime timestamp, UserName text, Message text, ApplicationCode text) LANGUAGE sql AS $$
    SELECT r.IDExceptionReport, r.CreateTime, r.UserName, r.Message, r.ApplicationCode
    FROM ExceptionReport r
    WHERE (coalesce(pExceptionReportInfo_S.ApplicationCodeList, '') = ''
           OR r.ApplicationCode IN (SELECT trim(c) FROM unnest(string_to_array(pExceptionReportInfo_S.ApplicationCodeList, ',')) c))
      AND (coalesce(pExceptionReportInfo_S.MessageList, '') = ''
           OR coalesce(r.Message IN (SELECT unnest(string_to_array(pExceptionReportInfo_S.MessageList, E'\n'))), false) = pExceptionReportInfo_S.MessageExists)
    ORDER BY r.IDExceptionReport;
$$;
