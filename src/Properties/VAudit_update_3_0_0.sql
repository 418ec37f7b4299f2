ALTER TABLE event_log_table ADD COLUMN monitoring_data_status integer NOT NULL DEFAULT 1;
CREATE TABLE IF NOT EXISTS access_monitoring_rule (
	history_id serial PRIMARY KEY,
	rule_id integer NOT NULL,
	rule_name text NOT NULL,
	condition_txt text
);
CREATE TABLE IF NOT EXISTS access_monitoring_rule_log (
	id serial PRIMARY KEY,
	history_id integer NOT NULL,
	rule_id integer NOT NULL,
	operation text,
	log_time timestamp NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS version_3_0_0 ();
