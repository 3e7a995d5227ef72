<html>A School login
<a href="Notice.aspx"></a>
<a href="Home.aspx"></a>
<a href="download.ashx?file=ParentApp/hw.txt"></a>
<a href="ParentAppReportCalling.aspx?id=7"></a>
<a href="tel:100"></a>
<a href="upi://pay?pa=fees"></a>
<a href="mailto:office@a.school.example"></a>
<a href="https://api.whatsapp.com/send?phone=1"></a>
<a href="https://us05web.zoom.us/j/1"></a>
<a href="https://www.facebook.com/aschool"></a>
<a href="https://news.example/a.htmlnewwindow4610"></a>
<a href="welcomeactivity.aspx"></a>
</html>
