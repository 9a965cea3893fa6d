<%-- Stands in for the application's page of this name: echoes the path and query it received --%>
<%@ Page Language="C#" %><%= Request.CurrentExecutionFilePath + "?" + Request.QueryString %>
