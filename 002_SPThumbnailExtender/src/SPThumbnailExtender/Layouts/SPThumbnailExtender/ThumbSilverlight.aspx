<%@ Page Language="C#" AutoEventWireup="true" Inherits="SPThumbnailExtender.Layouts.SPThumbnailExtender.ThumbSilverlight, SPThumbnailExtender" %>
<!DOCTYPE html>
<html>
<head><title>Thumbnails</title></head>
<body>
<asp:Literal ID="LtImage" runat="server" />
</body>
</html>
