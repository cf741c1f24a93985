CREATE TABLE IF NOT EXISTS instances (
    id TEXT PRIMARY KEY,
    project_name TEXT,
    heartbeat_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS commands (
    id TEXT PRIMARY KEY,
    instance_id TEXT NOT NULL,
    kind TEXT NOT NULL,
    payload TEXT NOT NULL,
    result TEXT,
    error TEXT
);
