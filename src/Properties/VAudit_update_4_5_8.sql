CREATE TABLE IF NOT EXISTS setting_files (
	filename varchar(260) PRIMARY KEY,
	setting_txt text NOT NULL,
	update_time timestamp NOT NULL DEFAULT now()
);
CREATE TABLE IF NOT EXISTS version_4_5_8 ();
