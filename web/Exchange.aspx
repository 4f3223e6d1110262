<%@ Page Language="C#" Inherits="DallaFen.Exchange" %>
