<%@ WebHandler Language="C#" Class="SPThumbnailExtender.MobileXPSHandler, SPThumbnailExtender" %>
