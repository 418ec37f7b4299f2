CREATE INDEX event_log_table_data_status ON event_log_table (data_status);
CREATE TABLE IF NOT EXISTS version_3_0_4 ();
