<html><body>
<h1>Southwind Primary School: parent login</h1>
<a href="welcomeactivity.aspx">Not your institute?</a>
</body></html>
