<%-- Stand-in host's application (see README): its start is Sitecore.Web.HostApplication in stubs/Host. --%>
<%@ Application Inherits="Sitecore.Web.HostApplication" Language="C#" %>
