<?xml version="1.0" encoding="UTF-8"?>
<!-- Renders a ConcreteLogger report (logs/NAME.xml names it as ../log_stylesheet.xsl). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="UTF-8"/>
  <xsl:template match="/LogObj">
    <xsl:variable name="d" select="TEST_DETAILS"/>
    <html>
      <head><title><xsl:value-of select="normalize-space($d/test_title)"/></title></head>
      <body>
        <h1><xsl:value-of select="normalize-space($d/test_title)"/></h1>
        <p><xsl:copy-of select="$d/details/node()"/></p>
        <h2>Final status: <xsl:value-of select="normalize-space($d/test_final_status)"/></h2>
        <table border="1">
          <tr><th>Failures</th><th>Warnings</th><th>Exceptions</th></tr>
          <tr>
            <td><xsl:value-of select="normalize-space($d/test_link_report/Fail)"/></td>
            <td><xsl:value-of select="normalize-space($d/test_link_report/Warnings)"/></td>
            <td><xsl:value-of select="normalize-space($d/test_link_report/Exceptions)"/></td>
          </tr>
        </table>
        <br/>
        <table border="1">
          <caption>Messages Log</caption>
          <tr><th>#</th><th>Time</th><th>Severity</th><th>Code</th><th>Details</th></tr>
          <xsl:for-each select="Messages_Log/Message">
            <tr valign="top">
              <td><xsl:value-of select="normalize-space(num)"/></td>
              <td><xsl:value-of select="normalize-space(time)"/></td>
              <td><xsl:value-of select="normalize-space(SEVERITY)"/></td>
              <td><xsl:value-of select="normalize-space(CODE)"/></td>
              <td style="white-space:pre-wrap;font-family:monospace"><xsl:copy-of select="details/node()"/></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
