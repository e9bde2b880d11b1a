<%@ WebHandler Language="C#" Class="SPThumbnailExtender.Handler.MobileOpenXmlHandler, SPThumbnailExtender" %>
