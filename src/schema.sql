-- The backup tool fills both tables: one customer row, and one upload row a queued zip.
CREATE TABLE customer (
    cust_id     text NOT NULL,
    user_name   text,
    user_email  text,
    user_photo  text,
    quota_limit bigint,
    quota_usage bigint
);

CREATE TABLE upload (
    gi_id      serial PRIMARY KEY,
    gi_path    text NOT NULL,
    gi_status  text NOT NULL DEFAULT 'upload',
    gi_uri     text,
    gi_percent integer
);
