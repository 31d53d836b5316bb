/*
 * Builds a randomized room at startup and fills it with NPCs. _Ready waits a frame and bakes the
 * navigation region. It then drops table and chair polygons at random points on the navigation
 * map, retrying each one until every corner lies on the map and outside the pieces placed before
 * it. After a second bake it calls makeNPCS, which clears the manager's children and spawns NPCs
 * at random map points, marking the first ceil(ratio × count) as infected. _Process rebuilds the
 * NPCs whenever the shared infectnpc counter equals one.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Manager : Node
{
	[Export]
	public PlayerChar player;

	[Export]
	public PackedScene npc_scene;

	[Export]
	Texture2D tabletex;

	[Export]
	Texture2D stooltex;
	
	[Export]
	int number_of_npcs = 50;

	[Export]
	float ratio_of_infected = 0.1f;


	[Export]
	int max_tables = 1;
	[Export]
	int max_chairs = 8;



	/// <summary>
	/// Count of infected NPCs set by makeNPCS; it is public and read every frame by _Process.
	/// </summary>
	public int infectnpc = 0;
	[Export]
	private NavigationRegion2D navmap;
	Rid navmap_id;


    public override async void _Ready()
	{
		// Waits one processed frame before the navigation map is read and baked.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		navmap_id = navmap.GetNavigationMap();
		bool onThread = true;
		navmap.BakeNavigationPolygon(onThread);

		List<Polygon2D> theTables = new List<Polygon2D>();
		for (int i = 0; i < max_tables; i++)
		{
			bool valid = false;
			Polygon2D poly = new Polygon2D();
			Area2D area = new Area2D();
			area.AddChild(poly);
			navmap.AddChild(area);
			// Corners are offsets from poly.Position, so the shape stays fixed and only its origin
			// is randomized.
			poly.Polygon = new Vector2[]{new Vector2(0,0), new Vector2(100,100), new Vector2(300,-100), new Vector2(200,-200)}; // create a table
			poly.SelfModulate = new Color(0,0,0,0);
			Sprite2D tablesprite = new Sprite2D();
			tablesprite.Texture = tabletex; 
			tablesprite.Scale = new Vector2(0.27f,0.27f);
			tablesprite.Offset = new Vector2(490,-250);
			tablesprite.ZIndex = -2;
			poly.AddChild(tablesprite);
			while (!valid)
			{
				valid = true;

				// Picks a point uniformly on navigation layer 1; the loop retries until a position
				// passes every check.
				poly.Position = NavigationServer2D.MapGetRandomPoint(navmap_id, 1, true); // randomize the table
				// check if table is in the map
				foreach (Vector2 p in poly.Polygon){
					Vector2 ppos = poly.GlobalPosition + p;
					Vector2 closestpoint = NavigationServer2D.MapGetClosestPoint(navmap_id, ppos);
					// A corner whose closest map point is not the corner itself lies off the
					// navigation mesh.
					if(closestpoint.DistanceTo(ppos) != 0)
					{
						valid = false;
						break;
					}
					foreach(Polygon2D otherpoly in theTables){
						GD.Print(p);
						GD.Print(otherpoly);
						// The other table's points are offsets from its own position.
						if (Geometry2D.IsPointInPolygon(ppos - otherpoly.GlobalPosition, otherpoly.Polygon))
						{
							GD.Print("Inside!");
							valid = false;
						}else{
							GD.Print("Outside!");
						}
					}
		
				}
			}
			theTables.Add(poly);
		}
		
		for (int i = 0; i< max_chairs; i++)
		{
			bool valid = false;
			Polygon2D chair = new Polygon2D();
			Area2D chairarea = new Area2D();
			chairarea.AddChild(chair);
			navmap.AddChild(chairarea);
			chair.Polygon = new Vector2[]{new Vector2(0,0), new Vector2(0,30), new Vector2(30,30), new Vector2(30,0)}; // size of a chair
			while (!valid)
			{

				valid = true;
				
				chair.Position = NavigationServer2D.MapGetRandomPoint(navmap_id, 1, true); // randomize chair position
				foreach (Vector2 p in chair.Polygon)
				{
					Vector2 ppos = chair.GlobalPosition + p;
					Vector2 closestpoint = NavigationServer2D.MapGetClosestPoint(navmap_id, ppos);
					if(closestpoint.DistanceTo(ppos) != 0)
					{
						valid = false;
						break;
					}
					// Area overlaps are only updated on physics steps, so each corner is also checked
					// against the tables and chairs placed so far.
					foreach(Polygon2D otherpoly in theTables){
						if (Geometry2D.IsPointInPolygon(ppos - otherpoly.GlobalPosition, otherpoly.Polygon)) valid = false;
					}
				}
				

				// The physics overlap query is an extra test on top of the polygon checks.
				if (chairarea.GetOverlappingAreas().Count != 0) valid = false;
			}
			// Adding the chair to theTables makes later chairs avoid it as well.
			theTables.Add(chair);
			
			chair.SelfModulate = new Color(0,0,0,0);
			Sprite2D chairsprite = new Sprite2D();
			chairsprite.Texture = stooltex; 
			chairsprite.Scale = new Vector2(0.15f,0.15f);
			chairsprite.Offset = new Vector2(100,50);
			chairsprite.ZIndex = -3;
			chair.AddChild(chairsprite);
			
		}
		
		
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		navmap.BakeNavigationPolygon(onThread); // rebake agents since table changing positions
		GD.Print("HELLO!");
		GD.Print("HELLO! 2");

		makeNPCS();
	}

	public void makeNPCS()
	{
		// Every child node is removed, not only NPCs; QueueFree defers the removal to the end of
		// the frame.
		foreach(var children in GetChildren()){
				children.QueueFree();
		}
		infectnpc = 0;
		// With the defaults, ceil(0.1 × 50) = 5 NPCs start infected, and any positive ratio gives
		// at least one.
		double infectcount = Math.Ceiling(ratio_of_infected * number_of_npcs);
		for (int i = 0; i < number_of_npcs; i++)
		{
			Npc node = npc_scene.Instantiate<Npc>();
			AddChild(node);
			node.player = player;
			node.navmap_id = navmap_id;
			// Infection goes to the first NPCs created, so infectnpc ends equal to the rounded-up
			// count.
			if (infectcount > 0.0)
			{
				node.infected = true;
				infectcount--;
				infectnpc++;
			}
			
			Vector2 pos = NavigationServer2D.MapGetRandomPoint(navmap_id, 1, true);
			GD.Print(pos.X, pos.Y);
			node.GlobalPosition = pos;

		}
	}
	// Called every frame. 'delta' is the elapsed time since the previous frame.
	public override void _Process(double delta)
	{
		// With the defaults makeNPCS leaves the counter at 5, so this rebuild runs only while it
		// holds exactly 1.
		if (infectnpc == 1) makeNPCS();
	}
}
