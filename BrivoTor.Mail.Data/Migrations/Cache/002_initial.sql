-- cache.db: what has been fetched from the servers, rebuildable from them at any time.
--
-- Numbered 2, like user.db's first script: a file stamped 1 is from before this history began, and Fit
-- reports it as Older (the app deletes it and refills it from the server).

-- role is a FolderRole name. unread_count and message_count are kept by the triggers on messages.
CREATE TABLE folders (
    id            INTEGER PRIMARY KEY,
    account_id    TEXT NOT NULL,
    path          TEXT NOT NULL,
    name          TEXT NOT NULL,
    parent_path   TEXT,
    role          TEXT,
    selectable    INTEGER NOT NULL DEFAULT 1,
    uidvalidity   INTEGER,
    uidnext       INTEGER,
    highestmodseq INTEGER,
    provider_path TEXT,
    unread_count  INTEGER NOT NULL DEFAULT 0,
    message_count INTEGER NOT NULL DEFAULT 0,
    UNIQUE (account_id, path)
);

-- flags are MessageFlags (Seen = 1); category is a MessageCategory, null until decided.
CREATE TABLE messages (
    id              INTEGER PRIMARY KEY,
    folder_id       INTEGER NOT NULL REFERENCES folders (id) ON DELETE CASCADE,
    uid             INTEGER NOT NULL,
    message_id      TEXT,
    subject         TEXT,
    from_name       TEXT,
    from_address    TEXT,
    to_display      TEXT,
    date_unix       INTEGER NOT NULL,
    size            INTEGER NOT NULL DEFAULT 0,
    flags           INTEGER NOT NULL DEFAULT 0,
    has_attachments INTEGER NOT NULL DEFAULT 0,
    preview         TEXT,
    category        INTEGER,
    UNIQUE (folder_id, uid)
);

CREATE INDEX messages_by_message_id ON messages (message_id);

-- Full-text search, one row per message (rowid = messages.id). A table of its own rather than external
-- content, because the body is only here: MailCache writes it, and the preview, straight into this table.
CREATE VIRTUAL TABLE messages_fts USING fts5 (sender, recipients, subject, preview, body);

CREATE TRIGGER messages_added AFTER INSERT ON messages
BEGIN
    INSERT INTO messages_fts (rowid, sender, recipients, subject, preview)
    VALUES (new.id, coalesce(new.from_name, '') || ' ' || coalesce(new.from_address, ''), new.to_display, new.subject, new.preview);
    UPDATE folders SET message_count = message_count + 1, unread_count = unread_count + ((new.flags & 1) = 0)
    WHERE id = new.folder_id;
END;

CREATE TRIGGER messages_removed AFTER DELETE ON messages
BEGIN
    DELETE FROM messages_fts WHERE rowid = old.id;
    UPDATE folders SET message_count = message_count - 1, unread_count = unread_count - ((old.flags & 1) = 0)
    WHERE id = old.folder_id;
END;

CREATE TRIGGER messages_flags_changed AFTER UPDATE OF flags ON messages
BEGIN
    UPDATE folders SET unread_count = unread_count + ((new.flags & 1) = 0) - ((old.flags & 1) = 0)
    WHERE id = new.folder_id;
END;

-- Downloaded messages, each purged some time after it was last viewed.
CREATE TABLE bodies (
    message_id  INTEGER PRIMARY KEY REFERENCES messages (id) ON DELETE CASCADE,
    mime        BLOB NOT NULL,
    viewed_unix INTEGER NOT NULL
);

-- Lower-cased addresses whose mail is always Primary.
CREATE TABLE known_senders (
    address TEXT PRIMARY KEY
);

-- Changes made offline, waiting to be sent: uids is a comma list, kind a PendingOpKind name. A change
-- into or out of a folder that is gone goes with it.
CREATE TABLE pending_ops (
    id               INTEGER PRIMARY KEY,
    folder_id        INTEGER NOT NULL REFERENCES folders (id) ON DELETE CASCADE,
    uidvalidity      INTEGER NOT NULL,
    uids             TEXT NOT NULL,
    kind             TEXT NOT NULL,
    add_flags        INTEGER NOT NULL DEFAULT 0,
    remove_flags     INTEGER NOT NULL DEFAULT 0,
    target_folder_id INTEGER REFERENCES folders (id) ON DELETE CASCADE
);
