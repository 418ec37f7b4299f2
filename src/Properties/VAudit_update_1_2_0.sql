CREATE TABLE IF NOT EXISTS win_logon (
	id serial PRIMARY KEY,
	event_time timestamp NOT NULL,
	user_name text,
	domain_name text,
	ip_address text,
	logon_type integer
);
CREATE TABLE IF NOT EXISTS version_1_2_0 ();
