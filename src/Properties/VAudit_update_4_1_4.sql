CREATE INDEX access_monitoring_rule_log_rule_id ON access_monitoring_rule_log (rule_id);
CREATE TABLE IF NOT EXISTS version_4_1_4 ();
