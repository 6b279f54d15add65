<%@ Application Inherits="Sitecore.Web.HostApplication" Language="C#" %>
