-- Tables and columns that the two SELECTs in ReleaseDbController read.
CREATE TABLE IF NOT EXISTS xentryreleases (
    checksum text,
    name text,
    signature text,
    validfrom bigint,          -- Unix time in milliseconds
    validtill bigint,          -- Unix time in milliseconds
    status text,               -- WITHDRAWN, READY_TO_DOWNLOAD, READY_TO_INSTALL or DELETE
    size bigint,
    installedsizesetup bigint,
    fullpath text,
    apptype text,
    version text               -- dotted numbers, such as 1.10.2
);

CREATE TABLE IF NOT EXISTS filesondisc (
    tid integer,
    checksum text,
    filename text
);

CREATE TABLE IF NOT EXISTS fod (
    tid integer,
    state text
);

CREATE TABLE IF NOT EXISTS apptypeinfo (
    releasetype text,
    name text
);
