ALTER TABLE event_log_table ADD COLUMN arc_flag integer NOT NULL DEFAULT 0;
CREATE TABLE IF NOT EXISTS version_4_1_0 ();
