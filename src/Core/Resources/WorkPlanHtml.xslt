<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a plan file, as Plan.SaveRaw writes it, into an HTML page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:output method="html" indent="yes"/>
	<xsl:param name="title"/>
	<xsl:param name="update-time"/>

	<xsl:template match="/Plan">
		<html>
			<head>
				<title><xsl:value-of select="$title"/></title>
			</head>
			<body>
				<h1><xsl:value-of select="$title"/></h1>
				<xsl:if test="Owner">
					<p>Owner: <xsl:value-of select="Owner"/></p>
				</xsl:if>
				<xsl:if test="StartDate">
					<p>Start: <xsl:value-of select="StartDate"/></p>
				</xsl:if>
				<p>Updated: <xsl:value-of select="$update-time"/></p>
				<table border="1">
					<tr>
						<th>#</th>
						<th>Done</th>
						<th>Task</th>
						<th>Group</th>
						<th>Effort</th>
						<th>Start</th>
						<th>Finish</th>
						<th>Actual finish</th>
						<th>Notes</th>
					</tr>
					<xsl:for-each select="Tasks/Task">
						<tr>
							<td><xsl:value-of select="Number"/></td>
							<td><xsl:if test="IsDone = 'true'">Yes</xsl:if></td>
							<td><xsl:value-of select="Name"/></td>
							<td><xsl:value-of select="Group"/></td>
							<td><xsl:value-of select="Effort"/></td>
							<td><xsl:value-of select="Start"/></td>
							<td><xsl:value-of select="Finish"/></td>
							<td><xsl:value-of select="ActualFinish"/></td>
							<td><xsl:value-of select="Notes"/></td>
						</tr>
					</xsl:for-each>
				</table>
			</body>
		</html>
	</xsl:template>
</xsl:stylesheet>
