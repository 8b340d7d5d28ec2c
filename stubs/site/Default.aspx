<%@ Page Language="C#" %>
<%-- Stand-in for the application behind the module: writes back what the module restored --%>
Authorization: <%: Request.Headers["Authorization"] %>
Flags: <%: Context.Items["Flags"] %>
