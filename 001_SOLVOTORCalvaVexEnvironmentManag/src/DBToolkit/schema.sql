-- Tables the DBToolkit reads and writes, in their plainest working form: the columns that the
-- migrators' TableColumns, DatabaseQueryBuilder, DBHelper and DataAccessLayer name. "id" is the
-- key that DataAccessLayer leaves out on import; "type" is 0 for a file row and 1 for a folder row.

CREATE TABLE assets (
    id bigserial PRIMARY KEY,
    uuid uuid NOT NULL,
    environment varchar NOT NULL,
    name varchar,
    path varchar,
    parent_path varchar,
    tree_depth integer NOT NULL,
    type integer NOT NULL,
    timestamp_file_info_refreshed timestamp,
    file_size bigint,
    is_legacy_record boolean,
    num_pages integer,
    resolution real,
    width real,
    height real,
    meta_data text,
    boxes text,
    info text,
    poi_data text,
    poi_subject text
);

CREATE TABLE documents (
    id bigserial PRIMARY KEY,
    uuid uuid NOT NULL,
    environment varchar NOT NULL,
    name varchar,
    path varchar,
    parent_path varchar,
    tree_depth integer NOT NULL,
    type integer NOT NULL,
    timestamp_file_info_refreshed timestamp,
    file_size bigint,
    is_legacy_record boolean,
    num_pages integer,
    resolution real,
    width real,
    height real,
    meta_data text,
    boxes text,
    last_accepted_version text,
    document_version text
);

CREATE TABLE fonts (
    id bigserial PRIMARY KEY,
    uuid uuid NOT NULL,
    environment varchar NOT NULL,
    name varchar,
    path varchar,
    parent_path varchar,
    tree_depth integer NOT NULL,
    type integer NOT NULL,
    timestamp_file_info_refreshed timestamp,
    file_size bigint,
    is_legacy_record boolean,
    family text,
    style text
);

CREATE TABLE templates (
    id bigserial PRIMARY KEY,
    uuid uuid NOT NULL,
    environment varchar NOT NULL,
    name varchar,
    path varchar,
    parent_path varchar,
    tree_depth integer NOT NULL,
    type integer NOT NULL
);

CREATE TABLE template_collections (
    id bigserial PRIMARY KEY,
    uuid uuid NOT NULL,
    environment varchar NOT NULL,
    name varchar
);

CREATE TABLE "__EFMigrationsHistory" (
    migration_id varchar(150) PRIMARY KEY
);

INSERT INTO "__EFMigrationsHistory" (migration_id) VALUES ('20240101000000_Initial');
