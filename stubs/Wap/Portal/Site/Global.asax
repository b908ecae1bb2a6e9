<%@ Application Inherits="WapPortalSite.PortalApplication" Language="C#" %>
