<%@ Page Language="C#" Inherits="DallaFen.GoogleCalendar" %>
