CREATE TABLE IF NOT EXISTS t_guild (id int PRIMARY KEY, name varchar(64), data mediumtext);
CREATE TABLE IF NOT EXISTS t_activities (id int AUTO_INCREMENT PRIMARY KEY, sid int, type int, name varchar(64), sort int DEFAULT 0, p0 int DEFAULT 0,
  `start` datetime, `end` datetime, content mediumtext, `modify` int DEFAULT 1, state int DEFAULT 0);
