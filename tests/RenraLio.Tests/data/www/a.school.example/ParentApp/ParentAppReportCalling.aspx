%PDF-1.1 report
