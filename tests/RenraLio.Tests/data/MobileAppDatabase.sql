CREATE TABLE ParentMobile (MobileNo TEXT, DBName TEXT, URLName TEXT, SchoolName TEXT, WebURL TEXT, UserType TEXT);
INSERT INTO ParentMobile VALUES
  ('1111111111', 'ADB', 'https://a.school.example/ParentApp', 'A School', 'https://a.school.example', 'Parent'),
  ('2222222222', 'ADB', 'https://a.school.example/ParentApp', 'A School', 'https://a.school.example', 'Parent'),
  ('2222222222', 'BDB', 'https://b.school.example/ParentApp', 'B School', 'https://b.school.example', 'Staff');
CREATE VIEW viewGetDataBaseName AS SELECT MobileNo, DBName, URLName, SchoolName, WebURL, UserType FROM ParentMobile;
