// Stand-in for the openBVE game: namespaces of openBVE's parts that the client names in a using but takes nothing from by name.
namespace TrainManager.Brake { }
namespace TrainManager.Cargo { }
namespace TrainManager.Cars { }
namespace TrainManager.Simulation.Movement { }
namespace TrainManager.Simulation.TrainState { }
namespace RouteManager2.Climbing { }
namespace RouteManager2.Tracks { }
namespace LibRender2.Shapes { }
namespace LibRender2.Texts { }
namespace OpenBve.Input { }
