<%@ Page Language="C#" AutoEventWireup="true" Inherits="uservg" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>VisualGroups</title></head>
<body><form id="form1" runat="server"></form></body>
</html>
