<%@ WebHandler Language="C#" Class="SPThumbnailExtender.Handler.MobileZipHandler, SPThumbnailExtender" %>
