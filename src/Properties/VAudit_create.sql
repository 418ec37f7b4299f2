CREATE TABLE event_log_table (
	table_type varchar(256) NOT NULL,
	table_number integer NOT NULL,
	data_status integer NOT NULL DEFAULT 1,
	monitoring_data_status integer NOT NULL DEFAULT 1,
	arc_flag integer NOT NULL DEFAULT 0,
	create_time timestamp NOT NULL DEFAULT now(),
	PRIMARY KEY (table_type, table_number)
);
CREATE INDEX event_log_table_data_status ON event_log_table (data_status);
CREATE TABLE data_count_log (
	id serial PRIMARY KEY,
	table_type varchar(256),
	table_number integer,
	count_time timestamp NOT NULL DEFAULT now(),
	data_count bigint NOT NULL DEFAULT 0
);
CREATE TABLE warn_obstacle_log (
	id serial PRIMARY KEY,
	job_type integer NOT NULL,
	ret_code integer NOT NULL,
	message text,
	log_time timestamp NOT NULL DEFAULT now()
);
CREATE TABLE warn_obstacle (
	id serial PRIMARY KEY,
	job_type integer NOT NULL,
	ret_code integer NOT NULL,
	message text,
	log_time timestamp NOT NULL DEFAULT now()
);
CREATE INDEX warn_obstacle_job_type ON warn_obstacle (job_type, ret_code);
CREATE TABLE win_logon (
	id serial PRIMARY KEY,
	event_time timestamp NOT NULL,
	user_name text,
	domain_name text,
	ip_address text,
	logon_type integer
);
CREATE TABLE setting_files (
	filename varchar(260) PRIMARY KEY,
	setting_txt text NOT NULL,
	update_time timestamp NOT NULL DEFAULT now()
);
CREATE TRIGGER setting_files_update_time BEFORE UPDATE ON setting_files FOR EACH ROW EXECUTE FUNCTION set_update_time();
CREATE TABLE access_monitoring_rule (
	history_id serial PRIMARY KEY,
	rule_id integer NOT NULL,
	rule_name text NOT NULL,
	condition_txt text
);
CREATE TABLE access_monitoring_rule_log (
	id serial PRIMARY KEY,
	history_id integer NOT NULL,
	rule_id integer NOT NULL,
	operation text,
	log_time timestamp NOT NULL DEFAULT now()
);
CREATE INDEX access_monitoring_rule_log_rule_id ON access_monitoring_rule_log (rule_id);
CREATE TABLE version_4_5_9 ();
