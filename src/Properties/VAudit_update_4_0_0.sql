CREATE INDEX warn_obstacle_job_type ON warn_obstacle (job_type, ret_code);
CREATE TABLE IF NOT EXISTS version_4_0_0 ();
