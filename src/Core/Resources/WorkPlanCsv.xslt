<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a plan file, as Plan.SaveRaw writes it, into CSV in the columns that new Task(string[]) reads. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="text"/>

	<xsl:template match="/Plan">
		<xsl:text>#,Done,Task,Group,Effort,Start,Finish,Actual finish,Notes&#10;</xsl:text>
		<xsl:for-each select="Tasks/Task">
			<xsl:value-of select="Number"/>,<xsl:value-of select="IsDone"/>,<xsl:call-template name="quoted">
				<xsl:with-param name="text" select="Name"/>
			</xsl:call-template>,<xsl:call-template name="quoted">
				<xsl:with-param name="text" select="Group"/>
			</xsl:call-template>,<xsl:value-of select="Effort"/>,<xsl:value-of select="Start"/>,<xsl:value-of select="Finish"/>,<xsl:value-of select="ActualFinish"/>,<xsl:call-template name="quoted">
				<xsl:with-param name="text" select="Notes"/>
			</xsl:call-template>
			<xsl:text>&#10;</xsl:text>
		</xsl:for-each>
	</xsl:template>

	<xsl:template name="quoted">
		<xsl:param name="text"/>
		<xsl:text>"</xsl:text>
		<xsl:value-of select="$text" disable-output-escaping="yes"/>
		<xsl:text>"</xsl:text>
	</xsl:template>
</xsl:stylesheet>
