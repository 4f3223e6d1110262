<%@ Page Language="C#" Inherits="DallaFen.PowerBI" %>
