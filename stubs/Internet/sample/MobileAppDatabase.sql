-- The school group's register: which schools a parent's mobile number belongs to.
CREATE TABLE ParentMobile (MobileNo TEXT, DBName TEXT, URLName TEXT, SchoolName TEXT, WebURL TEXT, UserType TEXT);
INSERT INTO ParentMobile VALUES
  ('9876543210', 'NorthwindDB', 'https://northwind.schoolportal.example/ParentApp', 'Northwind High School', 'https://northwind.schoolportal.example', 'Parent'),
  ('9123456780', 'NorthwindDB', 'https://northwind.schoolportal.example/ParentApp', 'Northwind High School', 'https://northwind.schoolportal.example', 'Parent'),
  ('9123456780', 'SouthwindDB', 'https://southwind.schoolportal.example/ParentApp', 'Southwind Primary School', 'https://southwind.schoolportal.example', 'Parent');
CREATE VIEW viewGetDataBaseName AS SELECT MobileNo, DBName, URLName, SchoolName, WebURL, UserType FROM ParentMobile;
