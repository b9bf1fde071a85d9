-- Ids are GUID text, times ISO-8601 UTC text, money decimal text, enums snake_case codes,
-- flags 0/1, protected content the protector's bytes (SqliteMapping).

CREATE TABLE settings (
    key        TEXT PRIMARY KEY NOT NULL,
    value      TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE local_accounts (
    id                     TEXT PRIMARY KEY NOT NULL,
    provider               TEXT NOT NULL,
    display_name           TEXT NOT NULL,
    email_address          TEXT NOT NULL,
    auth_type              TEXT NOT NULL,
    secret_ref             TEXT,
    sync_enabled           INTEGER NOT NULL,
    provider_settings_json TEXT,
    created_at             TEXT NOT NULL,
    updated_at             TEXT NOT NULL,
    UNIQUE (provider, email_address)
);

CREATE TABLE mail_folders (
    id                 TEXT PRIMARY KEY NOT NULL,
    local_account_id   TEXT NOT NULL REFERENCES local_accounts(id) ON DELETE CASCADE,
    provider_folder_id TEXT NOT NULL,
    name               TEXT NOT NULL,
    parent_id          TEXT REFERENCES mail_folders(id) ON DELETE SET NULL,
    last_sync_at       TEXT,
    UNIQUE (local_account_id, provider_folder_id)
);

CREATE TABLE folder_sync_state (
    folder_id        TEXT PRIMARY KEY NOT NULL REFERENCES mail_folders(id) ON DELETE CASCADE,
    folder_token     TEXT,
    history_cursor   TEXT,
    history_complete INTEGER NOT NULL,
    updated_at       TEXT NOT NULL
);

CREATE TABLE mail_messages (
    id                  TEXT PRIMARY KEY NOT NULL,
    local_account_id    TEXT NOT NULL REFERENCES local_accounts(id) ON DELETE CASCADE,
    folder_id           TEXT NOT NULL REFERENCES mail_folders(id) ON DELETE CASCADE,
    provider_message_id TEXT NOT NULL,
    thread_id           TEXT,
    from_name           TEXT,
    from_email          TEXT NOT NULL,
    subject             TEXT NOT NULL,
    received_at         TEXT NOT NULL,
    snippet             BLOB NOT NULL,
    has_attachments     INTEGER NOT NULL,
    body_cache_policy   TEXT NOT NULL,
    analysis_status     TEXT NOT NULL,
    created_at          TEXT NOT NULL,
    updated_at          TEXT NOT NULL,
    server_deleted_at   TEXT,
    UNIQUE (folder_id, provider_message_id)
);
CREATE INDEX ix_mail_messages_folder_received ON mail_messages (folder_id, received_at);
CREATE INDEX ix_mail_messages_account_thread ON mail_messages (local_account_id, thread_id);

CREATE TABLE mail_message_bodies (
    message_id TEXT PRIMARY KEY NOT NULL REFERENCES mail_messages(id) ON DELETE CASCADE,
    body       BLOB NOT NULL,
    fetched_at TEXT NOT NULL
);

CREATE TABLE draft_replies (
    id         TEXT PRIMARY KEY NOT NULL,
    message_id TEXT NOT NULL REFERENCES mail_messages(id) ON DELETE CASCADE,
    status     TEXT NOT NULL,
    content    BLOB NOT NULL,
    created_by TEXT NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
CREATE INDEX ix_draft_replies_message ON draft_replies (message_id);

-- The usage ledger outlives the messages it names, so message_id has no foreign key.
CREATE TABLE ai_operations (
    id                 TEXT PRIMARY KEY NOT NULL,
    idempotency_key    TEXT NOT NULL UNIQUE,
    operation_type     TEXT NOT NULL,
    model              TEXT NOT NULL,
    message_id         TEXT,
    input_chars        INTEGER NOT NULL,
    output_chars       INTEGER NOT NULL,
    input_tokens       INTEGER NOT NULL,
    output_tokens      INTEGER NOT NULL,
    estimated_cost_usd TEXT NOT NULL,
    actual_cost_usd    TEXT,
    duration_ms        INTEGER NOT NULL,
    status             TEXT NOT NULL,
    error_code         TEXT,
    is_mock            INTEGER NOT NULL,
    metered            INTEGER NOT NULL,
    created_at         TEXT NOT NULL
);
CREATE INDEX ix_ai_operations_created ON ai_operations (created_at);

CREATE TABLE ai_artifacts (
    id                 TEXT PRIMARY KEY NOT NULL,
    message_id         TEXT NOT NULL REFERENCES mail_messages(id) ON DELETE CASCADE,
    artifact_type      TEXT NOT NULL,
    content            BLOB NOT NULL,
    model              TEXT NOT NULL,
    input_tokens       INTEGER NOT NULL,
    output_tokens      INTEGER NOT NULL,
    estimated_cost_usd TEXT NOT NULL,
    created_at         TEXT NOT NULL
);
CREATE INDEX ix_ai_artifacts_message ON ai_artifacts (message_id, artifact_type, created_at);

CREATE TABLE diagnostic_events (
    id         TEXT PRIMARY KEY NOT NULL,
    severity   TEXT NOT NULL,
    component  TEXT NOT NULL,
    code       TEXT NOT NULL,
    message    TEXT NOT NULL,
    created_at TEXT NOT NULL
);
CREATE INDEX ix_diagnostic_events_created ON diagnostic_events (created_at);
