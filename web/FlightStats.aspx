<%@ Page Language="C#" Inherits="DallaFen.FlightStats" %>
