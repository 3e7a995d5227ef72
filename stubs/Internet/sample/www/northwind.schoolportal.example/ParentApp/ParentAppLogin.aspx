<html><body>
<h1>Northwind High School: parent login</h1>
<a href="download.ashx?file=ParentApp/Homework/maths.txt">Homework</a>
<a href="ParentAppReportCalling.aspx?student=1">Report card</a>
<a href="tel:+15550100">Call the office</a>
<a href="mailto:office@northwind.schoolportal.example">Mail the office</a>
<a href="upi://pay?pa=fees@northwind&amp;am=100">Pay fees</a>
<a href="welcomeactivity.aspx">Not your institute?</a>
</body></html>
