<%@ Application Inherits="Calranex.ACI.WAP.Api.ACIApi" Language="C#" %>
