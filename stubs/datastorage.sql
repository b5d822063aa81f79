-- Tables of the DataStorage stand-in (stubs/Backend.cs).
CREATE TABLE IF NOT EXISTS t_player (sid int, pid int, name varchar(64), info mediumtext, extra mediumtext, PRIMARY KEY (sid, pid), KEY (name));
CREATE TABLE IF NOT EXISTS t_rank (sid int, pid int, v1 int, v2 int, v3 int, v4 int, v5 int, v6 int, v7 int, v8 int, v9 int, v10 int, PRIMARY KEY (sid, pid));
CREATE TABLE IF NOT EXISTS t_order (id int AUTO_INCREMENT PRIMARY KEY, sid int, pid int, orderid varchar(64), money int, state int DEFAULT 0);
CREATE TABLE IF NOT EXISTS t_mail (id int AUTO_INCREMENT PRIMARY KEY, receiver bigint, sender varchar(64), title varchar(255), detail text, items text,
  state int, time datetime, KEY (receiver));
CREATE TABLE IF NOT EXISTS t_oplog (player bigint, operation varchar(64), args text, result text, time datetime);
