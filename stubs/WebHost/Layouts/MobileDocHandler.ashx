<%@ WebHandler Language="C#" Class="OfficeWebAppsStandIn.MobileDocHandler, WebHost" %>
