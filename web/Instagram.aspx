<%@ Page Language="C#" Inherits="DallaFen.Instagram" %>
