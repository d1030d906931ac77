-- GM database: GM accounts, sessions and operation log, game servers, platform apps, player
-- accounts, announcements, CD keys, activity templates and mute words.

CREATE TABLE IF NOT EXISTS gm_account (
  account VARCHAR(64) NOT NULL PRIMARY KEY,
  name VARCHAR(64) NOT NULL,
  type INT NOT NULL,
  password VARCHAR(64),
  lastLogin DATETIME NULL
);

CREATE TABLE IF NOT EXISTS gm_session (
  session VARCHAR(64) NOT NULL PRIMARY KEY,
  account VARCHAR(64) NOT NULL,
  lastActive DATETIME NOT NULL
);

CREATE TABLE IF NOT EXISTS gm_operation (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(64),
  operation VARCHAR(64),
  content TEXT,
  time DATETIME
);

CREATE TABLE IF NOT EXISTS gm_game_server (
  id INT AUTO_INCREMENT PRIMARY KEY,
  sid INT NOT NULL UNIQUE,
  symbol VARCHAR(64),
  name VARCHAR(64),
  path VARCHAR(255),
  clientURL VARCHAR(255),
  connectionString VARCHAR(255),
  agentPrefix VARCHAR(64),
  openTime DATETIME,
  showSdk VARCHAR(64)
);

CREATE TABLE IF NOT EXISTS gm_paltform_app (
  serial INT NOT NULL PRIMARY KEY,
  cname VARCHAR(64),
  ctag VARCHAR(64),
  type VARCHAR(64),
  content TEXT,
  forUrl VARCHAR(255)
);

CREATE TABLE IF NOT EXISTS t_account (
  account VARCHAR(128) NOT NULL PRIMARY KEY,
  platform INT NOT NULL DEFAULT 0,
  pid INT NOT NULL,
  lastServer INT NOT NULL DEFAULT 0,
  registerTime DATETIME,
  KEY (pid)
);

CREATE TABLE IF NOT EXISTS t_announce (
  sid INT NOT NULL PRIMARY KEY,
  content TEXT
);

CREATE TABLE IF NOT EXISTS t_cdkey_reward (
  `serial` INT NOT NULL PRIMARY KEY,
  `name` VARCHAR(64),
  `desc` VARCHAR(255),
  `content` TEXT,
  `tag` INT NOT NULL DEFAULT 0,
  `time` DATETIME
);

CREATE TABLE IF NOT EXISTS t_cd_key (
  code VARCHAR(64) NOT NULL PRIMARY KEY,
  type INT NOT NULL,
  `serial` INT NOT NULL
);

-- Activity templates, applied to game servers as activities.
CREATE TABLE IF NOT EXISTS t_event_reward (
  id INT AUTO_INCREMENT PRIMARY KEY,
  tag VARCHAR(64),
  type INT NOT NULL,
  name VARCHAR(64),
  sort INT NOT NULL DEFAULT 0,
  p0 INT NOT NULL DEFAULT 0,
  days INT NOT NULL DEFAULT 0,
  delay INT NOT NULL DEFAULT 0,
  time DATETIME NULL,
  content MEDIUMTEXT
);

CREATE TABLE IF NOT EXISTS t_mute_words (
  id INT AUTO_INCREMENT PRIMARY KEY,
  channels VARCHAR(64),
  keyword VARCHAR(255),
  time INT NOT NULL DEFAULT 0,
  state INT NOT NULL DEFAULT 0
);
