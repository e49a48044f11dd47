<?xml version="1.0" encoding="UTF-8" standalone="no"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:my="http://schemas.microsoft.com/office/infopath/2003/myXSD/2010-06-01T12:00:00" xmlns:xd="http://schemas.microsoft.com/office/infopath/2003">
	<xsl:output method="html" indent="no"/>
	<xsl:template match="my:myFields">
		<html><body>
			<div>Name: <span xd:binding="my:Name"><xsl:value-of select="my:Name"/></span></div>
			<div>Account number: <span xd:binding="my:AccountNumber"><xsl:value-of select="my:AccountNumber"/></span></div>
			<div>Notes: <span xd:binding="my:Notes"><xsl:value-of select="my:Notes"/></span></div>
			<div>Amount: <span xd:binding="my:Amount"><xsl:value-of select="my:Amount"/></span></div>
			<div>Send to: <span xd:binding="my:Email"><xsl:value-of select="my:Email"/></span></div>
		</body></html>
	</xsl:template>
</xsl:stylesheet>
