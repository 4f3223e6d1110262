<%@ Page Language="C#" Inherits="DallaFen.Facebook" %>
