CREATE TRIGGER setting_files_update_time BEFORE UPDATE ON setting_files FOR EACH ROW EXECUTE FUNCTION set_update_time();
CREATE TABLE IF NOT EXISTS version_4_5_9 ();
