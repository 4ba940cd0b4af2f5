<%@ Application Inherits="MovieMvc.WebApiApplication" Language="C#" %>
