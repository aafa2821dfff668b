<%@ Page Language="C#" AutoEventWireup="true" Inherits="adminvg" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>VisualGroups</title>
    <link id="cssStyle" runat="server" rel="stylesheet" type="text/css" />
</head>
<body id="bodyid" runat="server">
    <form id="form1" runat="server">
        <asp:ScriptManager ID="ScriptManager1" runat="server" EnablePageMethods="true" />
        <asp:ImageButton ID="englishflag" runat="server" ImageUrl="images/english_unselected.png" />
        <asp:ImageButton ID="germanflag" runat="server" ImageUrl="images/german_unselected.png" />
        <asp:ImageButton ID="warningsign" runat="server" ImageUrl="images/warning.png" OnClick="Warning_Click" style="visibility: hidden" />
        <asp:ImageButton ID="logoff" runat="server" ImageUrl="images/logoff.png" style="visibility: hidden" />
        <asp:UpdatePanel ID="UpdatePanel1" runat="server">
            <ContentTemplate>
                <asp:Timer ID="Timer1" runat="server" Enabled="false" />
                <asp:TextBox ID="HiddenFieldfunction" runat="server" style="display: none" />
                <asp:TextBox ID="hiddenrecordid" runat="server" style="display: none" />
                <asp:TextBox ID="hiddendeleterecordid" runat="server" style="display: none" />
                <asp:TextBox ID="hiddenrecordsubid" runat="server" style="display: none" />
                <asp:TextBox ID="hiddendelete" runat="server" style="display: none" />
                <asp:TextBox ID="Hiddenblock" runat="server" style="display: none" />
                <asp:TextBox ID="HiddenCheckfunction" runat="server" style="display: none" />
                <asp:TextBox ID="HiddenAdminSort0" runat="server" style="display: none" />
                <asp:TextBox ID="HiddenDoubleSort0" runat="server" style="display: none" />
                <asp:TextBox ID="HiddenDoubleSort1" runat="server" style="display: none" />
                <asp:Button ID="CancelRef" runat="server" style="display: none" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </form>
</body>
</html>
