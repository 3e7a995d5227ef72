<html>B School login</html>
