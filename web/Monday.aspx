<%@ Page Language="C#" Inherits="DallaFen.Monday" %>
