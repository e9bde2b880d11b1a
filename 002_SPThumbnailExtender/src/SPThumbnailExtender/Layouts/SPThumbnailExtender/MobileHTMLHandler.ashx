<%@ WebHandler Language="C#" Class="SPThumbnailExtender.MobileHTMLHandler, SPThumbnailExtender" %>
