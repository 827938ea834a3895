-- user.db: this device, the accounts, and the user's own data that settings sync carries between PCs.
--
-- Numbered 2, not 1: a file stamped 1 holds the schema of the builds before this history began, which
-- Fit reports as Older (the app sets such a file aside rather than carry it over).
--
-- Every synced table carries the same sync columns: when and on which device a row was last written,
-- its version, and a tombstone (deleted = 1) in place of a removed row, so a removal reaches the other PCs.

CREATE TABLE device (
    id TEXT PRIMARY KEY
);

CREATE TABLE accounts (
    id                TEXT PRIMARY KEY,
    display_name      TEXT,
    email_address     TEXT,
    username          TEXT,
    smtp_username     TEXT,
    imap_host         TEXT,
    imap_port         INTEGER,
    imap_security     TEXT,
    smtp_host         TEXT,
    smtp_port         INTEGER,
    smtp_security     TEXT,
    sort_order        INTEGER NOT NULL DEFAULT 0,
    signatures        TEXT NOT NULL DEFAULT '[]',
    identities        TEXT NOT NULL DEFAULT '[]',
    full_sync_minutes INTEGER,
    created_utc       TEXT,
    updated_utc       TEXT,
    device_id         TEXT,
    version           INTEGER NOT NULL DEFAULT 1,
    deleted           INTEGER NOT NULL DEFAULT 0
);

-- scope is '' for a setting shared by every PC, or the device id for one kept per PC.
CREATE TABLE settings (
    id          TEXT PRIMARY KEY,
    key         TEXT NOT NULL,
    scope       TEXT NOT NULL,
    json        TEXT,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0,
    UNIQUE (key, scope)
);

CREATE TABLE pins (
    id          TEXT PRIMARY KEY,
    account_id  TEXT NOT NULL,
    message_key TEXT NOT NULL,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0,
    UNIQUE (account_id, message_key)
);

CREATE TABLE reminders (
    id          TEXT PRIMARY KEY,
    account_id  TEXT NOT NULL,
    message_key TEXT NOT NULL,
    due_utc     TEXT,
    time_zone   TEXT,
    subject     TEXT,
    sender      TEXT,
    important   INTEGER NOT NULL DEFAULT 0,
    note        TEXT,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0,
    UNIQUE (account_id, message_key)
);

-- Messages whose pictures the user let load, and senders whose pictures always load.
CREATE TABLE remote_content (
    id          TEXT PRIMARY KEY,
    account_id  TEXT NOT NULL,
    message_key TEXT NOT NULL,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0,
    UNIQUE (account_id, message_key)
);

CREATE TABLE remote_content_senders (
    id          TEXT PRIMARY KEY,
    account_id  TEXT NOT NULL,
    address     TEXT NOT NULL,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0,
    UNIQUE (account_id, address)
);

-- Addresses the user has sent to, for suggestions.
CREATE TABLE recipients (
    id            TEXT PRIMARY KEY,
    address       TEXT NOT NULL UNIQUE,
    name          TEXT NOT NULL DEFAULT '',
    send_count    INTEGER NOT NULL DEFAULT 0,
    last_sent_utc TEXT,
    created_utc   TEXT,
    updated_utc   TEXT,
    device_id     TEXT,
    version       INTEGER NOT NULL DEFAULT 1,
    deleted       INTEGER NOT NULL DEFAULT 0
);

-- addresses is a JSON list, the primary address first.
CREATE TABLE contacts (
    id          TEXT PRIMARY KEY,
    name        TEXT,
    addresses   TEXT NOT NULL DEFAULT '[]',
    phone       TEXT,
    company     TEXT,
    notes       TEXT,
    source      TEXT,
    source_key  TEXT,
    vcard       TEXT,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE primary_senders (
    id          TEXT PRIMARY KEY,
    address     TEXT NOT NULL UNIQUE,
    created_utc TEXT,
    updated_utc TEXT,
    device_id   TEXT,
    version     INTEGER NOT NULL DEFAULT 1,
    deleted     INTEGER NOT NULL DEFAULT 0
);

-- The outbox, local drafts and sent copies, on this PC only (not synced, not kept in backups).
-- kind is 'outbox', 'draft' or 'sent'. AUTOINCREMENT, so an id once handed out is never reused.
CREATE TABLE local_mail (
    id                         INTEGER PRIMARY KEY AUTOINCREMENT,
    account_id                 TEXT NOT NULL,
    kind                       TEXT NOT NULL,
    mime                       BLOB NOT NULL,
    subject                    TEXT,
    to_display                 TEXT,
    preview                    TEXT,
    has_attachments            INTEGER NOT NULL DEFAULT 0,
    replaces_draft_folder_id   INTEGER,
    replaces_draft_uidvalidity INTEGER,
    replaces_draft_uid         INTEGER,
    answers_folder_id          INTEGER,
    answers_uid                INTEGER,
    attempts                   INTEGER NOT NULL DEFAULT 0,
    last_error                 TEXT,
    created_utc                TEXT NOT NULL,
    updated_utc                TEXT,
    device_id                  TEXT
);
