CREATE TABLE StatistikVersion (Version text NOT NULL);
INSERT INTO StatistikVersion VALUES ('1.1');
