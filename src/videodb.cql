-- Schema of the videodb keyspace, run as cqlsh -f runs it.
CREATE KEYSPACE IF NOT EXISTS videodb
  WITH replication = {'class': 'SimpleStrategy', 'replication_factor': 1};

CREATE TYPE IF NOT EXISTS videodb.phone (
  number text,
  tags set<text>
);

CREATE TYPE IF NOT EXISTS videodb.address (
  street text,
  city text,
  zip int,
  location frozen<tuple<float, float>>,
  phones list<frozen<phone>>
);

CREATE TABLE IF NOT EXISTS videodb.users (
  username text PRIMARY KEY,
  firstname text,
  lastname text,
  email set<text>,
  password text,
  created_date timestamp,
  address frozen<address>
);

CREATE TABLE IF NOT EXISTS videodb.videos (
  videoid uuid PRIMARY KEY,
  videoname text,
  username text,
  description text,
  location map<text, text>,
  tags set<text>,
  upload_date timestamp
);

CREATE TABLE IF NOT EXISTS videodb.username_video_index (
  username text,
  videoid uuid,
  upload_date timestamp,
  videoname text,
  PRIMARY KEY (username, videoid)
);
