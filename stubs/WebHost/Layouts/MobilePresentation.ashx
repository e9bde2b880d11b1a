<%@ WebHandler Language="C#" Class="OfficeWebAppsStandIn.MobilePresentation, WebHost" %>
