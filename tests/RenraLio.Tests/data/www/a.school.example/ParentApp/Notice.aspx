<html>Notices</html>
