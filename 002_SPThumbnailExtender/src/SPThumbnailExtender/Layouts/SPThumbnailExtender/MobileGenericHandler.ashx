<%@ WebHandler Language="C#" Class="SPThumbnailExtender.MobileGenericHandler, SPThumbnailExtender" %>
